// Stand-in for Prime31's StoreKit plugin (iOS billing): only its transaction and product types, which the purchase
// validators name; off iOS no StoreKit purchase is ever made.
public class StoreKitTransaction
{
}

public class StoreKitProduct
{
}
