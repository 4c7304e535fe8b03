namespace ECRData
{
    /// <summary>
    /// Where a discount may be used. Default = 0; the others are the TipVis choices of the
    /// discounts grid.
    /// </summary>
    public enum DiscountVisibility : byte
    {
        Default = 0,
        Agentie = 1,
        Autobuz = 2,
        AgentieSiAutobuz = 3
    }

    /// <summary>
    /// A discount of the company (the offline copy keeps only name and value).
    /// </summary>
    public class Discount
    {
        public Discount() { }
        public Discount(ECRContext ctx) { }
        public string Denumire { get; set; }
        public decimal Value { get; set; }
        public DiscountVisibility DiscountVisible { get; set; }
    }

    /// <summary>
    /// The company's database parameters.
    /// </summary>
    public class DBParams
    {
        public bool? TraseeCasaSortTrasee { get; set; }
        public int? MaxUserCasa { get; set; }
    }
}
