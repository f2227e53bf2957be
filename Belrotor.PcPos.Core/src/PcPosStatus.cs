namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Status codes FoodBasketSafety puts in PcPosStatusCode, in the numbering of
    /// Utility.ErrorMessage.
    /// </summary>
    internal static class PcPosStatus
    {
        public const int Fail = 0;
        public const int Success = 4;
        public const int Note = 5;
    }
}
