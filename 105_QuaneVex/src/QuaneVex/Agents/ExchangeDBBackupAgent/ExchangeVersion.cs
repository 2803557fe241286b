/*
 * Enumerates Exchange Server releases from 2003 to 2013, plus the NoVersionFound and
 * No_Information values, which name no release.
 */
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.ExchangeDBBackupAgent
{
    public enum ExchangeVersion
    {
        Exchange2003, Exchange2007, Exchange2010, Exchange2013, NoVersionFound, No_Information
    };
}
