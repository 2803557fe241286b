namespace QuaneVex.DataTypes.Agents {
    /// <summary>
    /// State names some agents read off Result itself (116: result.State = Result.ERROR).
    /// </summary>
    public partial class Result {
        public const ResultState OK = ResultState.OK;
        public const ResultState ERROR = ResultState.Error;
    }
}
