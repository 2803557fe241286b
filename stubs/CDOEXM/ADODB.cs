// stubs/CDOEXM: the ADODB enums (from the ADODB primary interop assembly) that CDOEXM's
// DataSource.Open takes. Only what 105 (ExchangeDBBackupAgent) passes is declared, with the
// type library's values.
namespace ADODB
{
    public enum ConnectModeEnum
    {
        adModeRead = 1
    }

    public enum RecordCreateOptionsEnum
    {
        adOpenIfExists = 33554432
    }

    public enum RecordOpenOptionsEnum
    {
        adOpenSource = 8388608
    }
}
