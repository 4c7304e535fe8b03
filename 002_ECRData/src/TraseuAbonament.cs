namespace ECRData
{
    /// <summary>
    /// A route of a subscription as it is kept on the NFC card: the route, the boarding and
    /// alighting stops (null = the whole route) and the day's trip counter.
    /// </summary>
    public class TraseuAbonament
    {
        public ushort Id { get; set; }
        public ushort? IdPlec { get; set; }
        public ushort? IdSos { get; set; }
        public decimal? Pret { get; set; }
        public bool Factura { get; set; }
        public bool Comutare { get; set; }
        public byte ZiCard { get; set; }
        public byte ZiCardCal { get; set; }
        public int IndexZiCardCal { get; set; }

        public string Denumire
        {
            get
            {
                string s = Id.ToString();
                if (IdPlec.HasValue && IdSos.HasValue)
                    s += "(" + IdPlec.Value + "-" + IdSos.Value + (Comutare ? "-c" : "") + ")";
                return s;
            }
        }
    }
}
