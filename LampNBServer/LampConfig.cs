/*
 * Sends the command's first parameter straight back to the session client, followed by a newline.
 * Nothing is parsed or validated.
 */
using System;
using SensorHub.Servers;
using SensorHub.Servers.Commands.RALDEZACommands;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Protocol;

namespace SensorHub.LampNBServer
{
    /// <summary>
    /// 路灯控制器参数配置设置
    /// </summary>
    public class LampConfig : CommandBase<RaldezaSession, StringRequestInfo>
    {
        public override void ExecuteCommand(RaldezaSession session, StringRequestInfo requestInfo)
        {
            string replaceStr = requestInfo.Parameters[0];

            session.Send(replaceStr + Environment.NewLine);
        }
    }
}
