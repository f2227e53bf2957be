namespace Belrotor.PcPos.Core.Models.Configurations
{
    /// <summary>
    /// Item names within a BelrotorConfig.xml section; WebService and AddData name entries of the
    /// URLs section.
    /// </summary>
    public enum ConfigValueName
    {
        IsAmountRequired,
        IsSaleIdRequired,
        IsOrderIdRequired,
        IsBillIdRequired,
        IsPayIdRequired,
        IsExtraDataSerializationRequired,
        IsMultiAccount,
        IsMultiSaleId,
        MaxIban,
        MaxSaleId,
        MinAmount,
        Contracts,
        IsMagicUsedWithWebService,
        WebService,
        AddData
    }
}
