using System;
using System.Collections.Generic;
using System.Linq;

namespace ECRData
{
    /// <summary>
    /// Ticket type, the first byte of a BiletCasa record. A new BiletCasa carries 0, so Normal is 0.
    /// </summary>
    public enum BiletCasaTip : byte
    {
        Normal = 0,
        Abonament = 1,
        CtvCard = 2,
        Extern = 3,
        ValidareAbonament = 4
    }

    /// <summary>
    /// A sold ticket as the sales report shows it.
    /// </summary>
    public class Bilet
    {
        /// <summary>
        /// The categories the sales filter offers: the ticket types, by name.
        /// </summary>
        public static List<string> ListaCateg
        {
            get { return Enum.GetNames(typeof(BiletCasaTip)).ToList(); }
        }
    }
}
