/*
 * Shows the chosen company's sales in a grid. FirmaChanged clears the filter and reloads, the
 * filter panel's OK hides it and reloads, and Cancel only hides it. Incarca reads the rows through
 * Citeste, which calls GetVanzari with the token, the company Id and the filter's SQL text. A
 * chosen route also pulls its return leg with a second call. The rows are then narrowed by
 * category here, given names from the context's users, routes and towns, and sorted by time; any
 * failure shows a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;

namespace ECRData
{
    /// <summary>
    /// The manager's reports tab: the company's sales (the tickets the registers uploaded) that the
    /// filter selects, read from the web API (GetVanzari). DataContext is the ECRContext.
    /// </summary>
    public partial class ucVanzari : UserControl
    {
        /// <summary>
        /// One sales row as GetVanzari sends it, with the names the grid shows.
        /// </summary>
        public class Vanzare
        {
            public string SerieCasa { get; set; }
            public string NrAuto { get; set; }
            public int IdSofer { get; set; }
            public DateTime DataOra { get; set; }
            public int TipBilet { get; set; }
            public int NrZ { get; set; }
            public int IdTras { get; set; }
            public int IdPlec { get; set; }
            public int IdSos { get; set; }
            public string OraPlecCursa { get; set; }
            public decimal Pret { get; set; }
            public string DiscountNume { get; set; }
            public decimal Incasat { get; set; }
            public int? IdAbo { get; set; }
            /// <summary>
            /// Casting to BiletCasaTip and calling ToString gives the enum member's name, or the
            /// number as text when TipBilet matches no member; Incarca compares this string with
            /// filtru.Categorie.
            /// </summary>
            public string Categorie { get { return ((BiletCasaTip)TipBilet).ToString(); } }
            public string Sofer { get; set; }
            public string Traseu { get; set; }
            public string Plecare { get; set; }
            public string Sosire { get; set; }
        }

        public ucVanzari()
        {
            InitializeComponent();
            filtru.OKClick += Filtru_OKClick;
            filtru.CancelClick += Filtru_CancelClick;
        }

        private ECRContext ECRContext
        {
            get { return DataContext as ECRContext; }
        }

        /// <summary>
        /// Another company was chosen: its sales are read with an empty filter.
        /// </summary>
        public void FirmaChanged()
        {
            // Every filter field is cleared so the previous company's driver, route or register
            // choices are not carried over to the new company.
            filtru.SerieCasa = filtru.NrAuto = filtru.OraPlecCursa = filtru.Discount = filtru.Categorie = null;
            filtru.IdSofer = filtru.IdTraseu = filtru.IdTraseuRetur = filtru.NrZ = null;
            filtru.Visibility = Visibility.Collapsed;
            Incarca();
        }

        private void btFiltru_Click(object sender, RoutedEventArgs e)
        {
            // Without a context there is nothing to filter, so the panel stays hidden.
            if (ECRContext == null) return;
            filtru.BeforeShow();
            filtru.Visibility = Visibility.Visible;
        }

        private void Filtru_OKClick()
        {
            filtru.Visibility = Visibility.Collapsed;
            Incarca();
        }

        private void Filtru_CancelClick()
        {
            filtru.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Reads the rows of filtru.SqlFilter; a chosen route brings its return leg too, and the
        /// category (the ticket type) is chosen here, as the web API filter has no key for it.
        /// </summary>
        private void Incarca()
        {
            ECRContext ctx = ECRContext;
            // The grid is emptied before anything else, so a skipped or failed load never leaves
            // another company's rows on screen.
            gridVanzari.ItemsSource = null;
            if (ctx == null || !ctx.IdFirma.HasValue) return;
            string f = filtru.SqlFilter;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                List<Vanzare> lv = Citeste(ctx, f);
                if (filtru.IdTraseu.HasValue && filtru.IdTraseuRetur.HasValue)
                    lv.AddRange(Citeste(ctx, f.Replace("IdTras=" + filtru.IdTraseu, "IdTras=" + filtru.IdTraseuRetur)));
                // The category is applied after both reads, so it narrows the outbound and return
                // rows alike.
                if (!string.IsNullOrWhiteSpace(filtru.Categorie))
                    lv = lv.Where(v => v.Categorie == filtru.Categorie).ToList();
                foreach (Vanzare v in lv)
                {
                    // A driver, route or town the context does not know leaves its name null
                    // instead of raising an error.
                    User u = ctx.Users.FirstOrDefault(x => x.Id == v.IdSofer);
                    Traseu t = ctx.Trasee.FirstOrDefault(x => x.Id == v.IdTras);
                    Localitate p = ctx.Localitate(v.IdPlec), s = ctx.Localitate(v.IdSos);
                    v.Sofer = u == null ? null : u.Nume;
                    v.Traseu = t == null ? null : t.Denumire;
                    v.Plecare = p == null ? null : p.Denumire;
                    v.Sosire = s == null ? null : s.Denumire;
                }
                // Sorting comes after the merge, so the return-leg rows fall in among the outbound
                // rows by time.
                lv = lv.OrderBy(v => v.DataOra).ToList();
                gridVanzari.ItemsSource = lv;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Eroare", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // The wait cursor is reset in finally, so it is restored after both success and
                // error.
                Mouse.OverrideCursor = null;
            }
        }

        private static List<Vanzare> Citeste(ECRContext ctx, string f)
        {
            HttpApi api = new HttpApi();
            api.AddParameter("token", ctx.token);
            api.AddParameter("idFirma", ctx.IdFirma.Value.ToString());
            api.AddParameter("pfiltru", f);
            string ret = api.Get(ctx.UriApi, "GetVanzari");
            // The reply is checked as text first: if its first six characters match "eroare" in
            // any case, it is thrown, and Incarca shows it as the warning message.
            if (ret.Length >= 6 && string.Compare(ret.Substring(0, 6), "eroare", true) == 0)
                throw new Exception(ret);
            // The name fields are overwritten by Incarca after the JSON is read.
            return JsonConvert.DeserializeObject<List<Vanzare>>(ret);
        }
    }
}
