using BepInEx;

namespace CardShopCoop.PurchaseOverhaul
{
    /// <summary>
    /// Lets a joined client order stock, and buy download licences, through
    /// Purchase Overhaul. The client's checkout is sent to the host, which
    /// places it through Purchase Overhaul's own order path.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("dev.selrivan.cardshopcoop", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.qolmods.purchaseoverhaul", BepInDependency.DependencyFlags.SoftDependency)]
    public class PurchaseOverhaulPlugin : BaseUnityPlugin
    {
        public const string Guid = "dev.selrivan.cardshopcoop.purchaseoverhaul";
        public const string Name = "CardShopCoopCommunity Purchase Overhaul";
        public const string Version = "2.4.0";
    }
}
