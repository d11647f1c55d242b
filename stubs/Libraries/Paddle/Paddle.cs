// Stand-in for PaddleSDK (the billing service's client), which NuGet does not serve here. It answers unpaid: there is
// no saved product or trial record, and asking for a new product grants no trial. Only a test's own call to
// PaddleProduct.SetTrialRecordForTests gives a product a trial record (held in memory for the process).
using System;
using System.Collections.Concurrent;

namespace PaddleSDK
{
    public class PaddleException : Exception
    {
        public PaddleException(string message) : base(message) { }
    }
}

namespace PaddleSDK.Product
{
    public enum ProductType { Paid }

    public enum TrialType { DateLimited }

    public class PaddleProductConfig
    {
        public string ProductName { get; set; }
        public string VendorName { get; set; }
        public int TrialLength { get; set; }
        public TrialType TrialType { get; set; }
    }

    public class PaddleProduct
    {
        private static readonly ConcurrentDictionary<string, (DateTime Start, int Length)> _trialRecords = new ConcurrentDictionary<string, (DateTime, int)>();

        public PaddleProduct(string productId) { }

        /// <summary>Default (no trial) unless a trial record exists for the product.</summary>
        public DateTime TrialStartDate { get; private set; }
        public int TrialLength { get; private set; }

        /// <summary>Loads the saved record of the product; throws PaddleException when there is none.</summary>
        public static PaddleProduct CreateProduct(string productId)
        {
            if (!_trialRecords.TryGetValue(productId, out var record))
                throw new PaddleException($"No saved record for product {productId}");
            return new PaddleProduct(productId) { TrialStartDate = record.Start, TrialLength = record.Length };
        }

        /// <summary>Registers the product. The billing service grants no trial here: without a saved record the product has none.</summary>
        public static PaddleProduct CreateProduct(string productId, ProductType productType, PaddleProductConfig config)
        {
            return _trialRecords.ContainsKey(productId) ? CreateProduct(productId) : new PaddleProduct(productId);
        }

        /// <summary>For tests only: gives the product a saved trial record (null start removes it). No program code calls this.</summary>
        public static void SetTrialRecordForTests(string productId, DateTime? trialStartDate, int trialLength = 0)
        {
            if (trialStartDate == null)
                _trialRecords.TryRemove(productId, out _);
            else
                _trialRecords[productId] = (trialStartDate.Value, trialLength);
        }
    }
}
