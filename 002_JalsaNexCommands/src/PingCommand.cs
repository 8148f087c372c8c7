/*
 * Answers a ping with a PingResponse without touching the file system.
 */
namespace JalsaNex.Commands;

class PingCommand : Command
{
    public PingCommand(long dt) : base(dt)
    {
    }

    public override NativeMessaging.Response Execute()
    {
        return new NativeMessaging.PingResponse();
    }
}
