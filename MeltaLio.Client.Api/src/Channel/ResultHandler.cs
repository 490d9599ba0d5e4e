/*
 * Callback signature that receives a state object and a 64-bit message ID.
 */
using System;

namespace MeltaLio.Client.Api.Channel
{
    public delegate void ResultHandler(object state, Int64 msgID);
}
