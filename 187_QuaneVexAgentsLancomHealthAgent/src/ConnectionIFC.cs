/*
 * Names interface codes as a group base plus a channel number: 0x100 for eCh, 0x200 for eModem,
 * 0x800 for eDslCh, 0x2000 for eAdsl and 0x4000 for eVdsl. For example, eAdsl3 is 0x2003, so value
 * & 0xFF00 gives the group 0x2000 and value & 0xFF gives channel 3. No member is zero, so a
 * default value has no name.
 */
namespace QuaneVex.Agents.LancomHealthAgent
{
    public enum ConnectionIFC
    {
        eCh01       = 0x101,    // 257
        eCh02       = 0x102,    // 258
        eCh03       = 0x103,    // 259
        eCh04       = 0x104,    // 260
        eModem      = 0x201,    // 513
        eDslCh1     = 0x801,    //2049
        eDslCh2     = 0x802,    //2050
        eDslCh3     = 0x803,    //2051
        eDslCh4     = 0x804,    //2052
        eDslCh5     = 0x805,    //2053
        eDslCh6     = 0x806,    //2054
        eDslCh7     = 0x807,    //2055
        eDslCh8     = 0x808,    //2056
        eAdsl1      = 0x2001,   //8193
        eAdsl2      = 0x2002,   //8194
        eAdsl3      = 0x2003,   //8195
        eAdsl4      = 0x2004,   //8196
        eAdsl5      = 0x2005,   //8197
        eAdsl6      = 0x2006,   //8198
        eAdsl7      = 0x2007,   //8199
        eAdsl8      = 0x2008,   //8200
        eVdsl1      = 0x4001,   //16385
        eVdsl2      = 0x4002,   //16386
        eVdsl3      = 0x4003,   //16387
        eVdsl4      = 0x4004,   //16388
        eVdsl5      = 0x4005,   //16389
        eVdsl6      = 0x4006,   //16390
        eVdsl7      = 0x4007,   //16391
        eVdsl8      = 0x4008    //16392
    }
}
