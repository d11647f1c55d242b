/*
 * Gets the app's Paddle product: loads it by ID, and only if that fails creates a paid product
 * from a fixed config.
 */
using PaddleSDK;
using PaddleSDK.Product;

namespace WelraVex
{
  public static class PaddleShim
  {
    private const string PRODUCT_ID = "YOUR_PADDLE_PRODUCT_ID";

    public static PaddleProduct LoadExisting()
    {
      try
      {
        return PaddleProduct.CreateProduct(PRODUCT_ID);
      }
      catch (PaddleException)
      {
        // A load failure becomes null, which StartNew treats as no existing product.
        return null;
      }
    }
    public static PaddleProduct StartNew()
    {
      var product = LoadExisting();
      if (product != null)
        return product;
      new PaddleProduct(PRODUCT_ID);
      return PaddleProduct.CreateProduct(PRODUCT_ID, ProductType.Paid, _config);
    }
    /// <summary>
    /// Date-limited 15-day trial settings, used only when StartNew creates the product.
    /// </summary>
    private static readonly PaddleProductConfig _config = new PaddleProductConfig
    {
      ProductName = "WelraVex",
      VendorName = "Example Vendor Inc.",
      TrialLength = 15,
      TrialType = TrialType.DateLimited
    };
  }
}
