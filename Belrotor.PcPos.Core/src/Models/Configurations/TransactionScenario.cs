namespace Belrotor.PcPos.Core.Models.Configurations
{
    /// <summary>
    /// Section names of BelrotorConfig.xml that Config.GetValue looks a value up in.
    /// </summary>
    public enum TransactionScenario
    {
        Sale,
        Bill,
        Inquiry,
        Government,
        SaleIdContracts,
        URLs,
        Magic
    }
}
