/*
 * Defines a request and reply pair for an exchange utility call, each carrying a single string
 * (the request's arguments and the reply's data), written with one Add and read with one ToString.
 */
using System;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Logging;

namespace MeltaLio.Common.Messaging.Info.Machine
{
  public class GetExchangeUtil : IMessage
  {
    public String Args;

    public GetExchangeUtil()
    {
      MsgType = EnumMsgType.msgMachineGetExchangeUtil;
    }

    protected override void serialize(iStream payload)
    {
      // Args is passed through as an opaque string, and no parsing happens at this level.
      payload.Add(Args);
    }

    protected override void deserialize(iStream payload)
    {
      Args = payload.ToString();
    }
  }

  public class RetExchangeUtil : IMessage
  {
    public String Data;

    public RetExchangeUtil()
    {
      MsgType = EnumMsgType.msgMachineRetExchangeUtil;
    }

    protected override void serialize(iStream payload)
    {
      payload.Add(Data);
    }

    protected override void deserialize(iStream payload)
    {
      Data = payload.ToString();
    }
  }
}
