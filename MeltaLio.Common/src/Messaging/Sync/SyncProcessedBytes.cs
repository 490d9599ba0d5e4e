namespace MeltaLio.Common.Messaging.Sync
{
}
