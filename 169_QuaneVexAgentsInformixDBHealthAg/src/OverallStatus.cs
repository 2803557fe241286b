/*
 * Numbers server states: Offline is -1, Init 0, through Abort 6.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using log4net;
using IBM.Data.Informix;

namespace QuaneVex.Agents.InformixDBHealthAgent
{
    public enum OverallStatus { Offline = -1,Init,Quiescent,Recovery_MicroKernel,Backup,Shutdown,Online,Abort}
}
