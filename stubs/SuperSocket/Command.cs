// A small stand-in for SuperSocket 1.6, written for SensorHub: commands, found by class name.
using SuperSocket.SocketBase.Protocol;

namespace SuperSocket.SocketBase.Command
{
    /// <summary>
    /// Handles the requests whose Key is the name of the subclass. A server uses every
    /// non-abstract subclass for its session type found in the server's assembly.
    /// </summary>
    public abstract class CommandBase<TSession, TRequestInfo>
        where TSession : IAppSession
        where TRequestInfo : IRequestInfo
    {
        public abstract void ExecuteCommand(TSession session, TRequestInfo requestInfo);
    }
}
