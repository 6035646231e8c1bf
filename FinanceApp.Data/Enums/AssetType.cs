/*
 * Kinds of asset, numbered explicitly so the stored integers stay fixed.
 */
namespace FinanceApp.Data.Enums;

public enum AssetType
{
    RealEstate = 0,
    Vehicle    = 1,
    Crypto     = 2,
    Investment = 3,
    BankCash   = 4,
    Other      = 5
}
