/*
 * Company record with name, dbname and CF, raising PropertyChanged on every change except Id.
 * While Changing is true, the setters normalise input: Denumire loses a leading company-form
 * prefix and, if dbname is empty, fills it in. dbname and CF strip punctuation and spaces. With
 * Changing false, values are stored as given, except that Denumire is always trimmed.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

namespace ECRData
{
    public class Firma : INotifyPropertyChanged
    {
        public bool Changing { get; set; }

        public int Id { get; set; }

        private string mDenumire;

        public string Denumire
        {
            get { return mDenumire; } 
            set 
            {
                // A null name throws here whether Changing is set or not.
                mDenumire = value.Trim();
                if (Changing)
                {
                    // The prefixes are tried case-insensitively in order, and only the first match
                    // is removed. For example, "S.C. Alfa Trans S.R.L." becomes "Alfa Trans
                    // S.R.L.".
                    string[] pds =new string[] { "sc ", "s.c. ", "s.c ", "sc. " };
                    for (int i = 0; i < pds.Length; i++)
                        if (mDenumire.StartsWith(pds[i],StringComparison.InvariantCultureIgnoreCase))
                        {
                            mDenumire = mDenumire.Substring(pds[i].Length).Trim();
                            break;
                        }
                    // dbname is derived only when empty, so a name already set is kept. Continuing
                    // the example: dots are removed to give "Alfa Trans SRL", the trailing " srl"
                    // is cut to give "Alfa Trans", and spaces are dropped to give "AlfaTrans".
                    // Hyphens stay here, whereas the dbname setter turns them into underscores.
                    if (string.IsNullOrWhiteSpace(mdbname))
                    {
                            mdbname = mDenumire.TrimEnd();
                            mdbname = mdbname.Replace(".", "");
                            string[] remstr = new string[] { " srl", " sa" };
                            for (int i = 0; i < remstr.Length; i++)
                                if (mdbname.EndsWith(remstr[i], StringComparison.InvariantCultureIgnoreCase))
                                    mdbname = mdbname.Substring(0, mdbname.Length - remstr[i].Length);
                            mdbname = mdbname.Replace(" ", "");
                            OnPropertyChanged("dbname");
                    }
                }
                OnPropertyChanged("Denumire");
            }
        }

        private string mdbname;
        public string dbname
        {
            get { return mdbname; }
            set
            {
                mdbname = value;
                // For example, "Beta-Com S.A." goes to "Beta-Com SA", then "Beta_Com SA", and
                // ending " sa" is cut to leave "Beta_Com". Both suffixes are tested in turn, so
                // each can be removed once.
                if (Changing)
                {
                    mdbname = mdbname.TrimEnd();
                    mdbname = mdbname.Replace(".", "");
                    mdbname = mdbname.Replace("-", "_");
                    string[] remstr = new string[] { " srl", " sa" };
                    for (int i = 0; i < remstr.Length; i++)
                        if (mdbname.EndsWith(remstr[i], StringComparison.InvariantCultureIgnoreCase))
                            mdbname = mdbname.Substring(0, mdbname.Length - remstr[i].Length);
                    mdbname = mdbname.Replace(" ", "");
                }
                OnPropertyChanged("dbname");
            }
        }
        private string mcf;
        public string CF
        {
            get { return mcf; }
            set
            {
                mcf = value;
                if (Changing)
                {
                    // Dots and spaces are removed, so "RO 123.456" is stored as "RO123456".
                    mcf = mcf.Replace(".", "");
                    mcf = mcf.Replace(" ", "").Trim();
                }
                OnPropertyChanged("CF");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises only when there are subscribers. Note that the Denumire setter can raise "dbname"
        /// before "Denumire".
        /// </summary>
        private void OnPropertyChanged(string pname)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(pname));
            }
        }
    }
}
