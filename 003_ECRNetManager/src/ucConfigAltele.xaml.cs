/*
 * Edits a company's discount list in a DataGrid and, online, its Antet and Subsol text.
 * MainWindow.Offline picks one of two stores: offline, discounts are copied to and from
 * ECRContext.Discounts; online, they are fetched from and posted to the HTTP API as JSON.
 * RefreshDiscounts fills the grid-bound discounts collection once the control is visible. Edits
 * then reach UpdateDiscounts from the row-level DiscountValidation, from row removal via
 * Discounts_CollectionChanged, and from the Delete key handler. Each Discount carries an
 * ObjectState that moves from added or saved to updated or deleted and returns to saved after a
 * successful post.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ECRData;
using System.Windows.Input;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using System.Collections.Specialized;
using System.ComponentModel;

namespace ECRNetManager
{   
    public partial class ucConfigAltele : UserControl
    {
        public ucConfigAltele()
        {
            InitializeComponent();

            this.Loaded += new RoutedEventHandler(UcConfigAltele_Loaded);
            
            // Builds the three fixed TipDiscount choices, Ids 1 to 3, and hands them to the
            // accesdiscounts view source if that resource exists.
            List<TipDiscount> tipDiscounts = new List<TipDiscount>();
            tipDiscounts.Add(new TipDiscount { Id = 1, Denumire = "Agentie" });
            tipDiscounts.Add(new TipDiscount { Id = 2, Denumire = "Autobuz" });
            tipDiscounts.Add(new TipDiscount { Id = 3, Denumire = "Agentie si Autobuz" });
            CollectionViewSource cc = this.FindResource("accesdiscounts") as CollectionViewSource;
            if (cc != null) cc.Source = tipDiscounts;
        }

        public ECRContext ECRContext
        {
            get
            {
                return (ECRContext)this.DataContext;
            }
        }

        private void UcConfigAltele_Loaded(object sender, RoutedEventArgs e)
        {           
            // In offline mode the third grid column is collapsed. Loading happens only on a
            // visible Loaded while discounts is still null.
            if (this.IsVisible && MainWindow.Offline) gridDiscounts.Columns[2].Visibility = Visibility.Collapsed;
            if (this.IsVisible && discounts == null)
                RefreshDiscounts();
        }


        public void Enable(bool val)
        {
            txtAntet.IsEnabled = val;
            txtSubsol.IsEnabled = val;            
            gridDiscounts.CanUserAddRows = val;
        }

        #region Discounts

        /// <summary>
        /// Grid source. Null means not loaded yet; RefreshDiscounts resets it to null while the
        /// control is hidden, so the next visible Loaded reloads it.
        /// </summary>
        private ObservableCollection<Discount> discounts;

        public void RefreshDiscounts()
        {            
            if (ECRContext == null) return;
            if (!this.IsVisible)
            {
                discounts = null;
                return;
            }
            
            if (MainWindow.Offline)
            {                
                if (discounts == null)
                    discounts = new ObservableCollection<Discount>();
                else
                {
                    // The handler is detached while the list is cleared and refilled, so imported
                    // rows are not marked added and no update is triggered; it is attached again
                    // after filling.
                    discounts.CollectionChanged -= Discounts_CollectionChanged;
                    discounts.Clear();
                }

                for (int i = 0; i < ECRContext.Discounts.Count; i++)
                {
                    Discount dis = new Discount();
                    // Nr numbers rows from 1 in the order of ECRContext.Discounts; for example,
                    // the third entry gets Nr 3.
                    dis.Nr = i + 1;
                    dis.ImportFrom(ECRContext.Discounts[i]);                   
                    discounts.Add(dis);
                }

                gridDiscounts.ItemsSource = discounts;
                discounts.CollectionChanged += Discounts_CollectionChanged;
            }
            else
            {                
                try
                {
                    // IdFirma.Value throws when IdFirma is null; that and every API error land in
                    // the catch and are only shown. For IdFirma 1 no request is made and the list
                    // is just emptied.
                    if (ECRContext.IdFirma.Value != 1)
                    {
                        HttpApi api = new HttpApi();
                        api.AddParameter("token", ECRContext.token);
                        api.AddParameter("idFirma", ECRContext.IdFirma.Value.ToString());
                        string ret = api.Get(ECRContext.UriApi, "GetDiscounts");
                        // A reply whose first six characters are eroare, in any letter case, is
                        // treated as error text and thrown.
                        if (ret.Length >= 6 && string.Compare(ret.Substring(0, 6), "eroare", true) == 0)
                            throw new Exception(ret);                        

                        // The old collection loses its handler before it is replaced by the
                        // deserialized one. Loaded rows are marked saved before the handler is
                        // attached, so only later user changes count.
                        if (discounts != null) discounts.CollectionChanged -= Discounts_CollectionChanged;
                        discounts = JsonConvert.DeserializeObject<ObservableCollection<Discount>>(ret);
                        foreach (Discount ds in discounts) ds.State = ObjectState.saved;
                        gridDiscounts.ItemsSource = discounts;
                        discounts.CollectionChanged += Discounts_CollectionChanged;
                        
                        api = new HttpApi();
                        api.AddParameter("token", ECRContext.token);
                        api.AddParameter("idFirma", ECRContext.IdFirma.Value.ToString());
                        ret = api.Get(ECRContext.UriApi, "GetHeaderFooter");
                        if (ret.Length >= 6 && string.Compare(ret.Substring(0, 6), "eroare", true) == 0)
                            throw new Exception(ret);
                        // The reply holds Antet and Subsol separated by ##; IniAlteSetari is
                        // raised only around the two assignments.
                        string[] vals = ret.Split(new string[] { "##" }, StringSplitOptions.None);
                        ECRContext.IniAlteSetari = true;
                        ECRContext.Antet = vals[0];
                        ECRContext.Subsol = vals[1];
                        ECRContext.IniAlteSetari = false;
                    }
                    else
                    {
                        if (discounts == null)
                            discounts = new ObservableCollection<Discount>();
                        else discounts.Clear();
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
            }
        }

        /// <summary>
        /// Pushes the current grid list to the active store and returns an empty string on success
        /// or the error message, never throwing. Offline it rebuilds ECRContext.Discounts from
        /// scratch, copying only Nume and Val. Online it renumbers Nr to the present row order and
        /// posts the whole list as JSON; for example, after removing the first of three rows, the
        /// other two get 1 and 2.
        /// </summary>
        public string UpdateDiscounts()
        {
            try
            {
                if (MainWindow.Offline)
                {
                    ECRContext.Discounts.Clear();
                    for (int i = 0; i < discounts.Count; i++)
                    {
                        ECRData.Discount dis = new ECRData.Discount(ECRContext);
                        dis.Denumire = discounts[i].Nume;
                        dis.Value = discounts[i].Val;
                        ECRContext.Discounts.Add(dis);
                    }
                    return "";
                }
                
                List<Discount> dis2 = new List<Discount>();
                for (int i = 0; i < discounts.Count; i++)
                {
                    discounts[i].Nr = i + 1;
                    dis2.Add(discounts[i]);
                }                
               
                HttpApi api = new HttpApi();               
                api.AddParameter("token", ECRContext.token);
                api.AddParameter("idFirma", ECRContext.IdFirma.Value.ToString());
                string ddis2 = JsonConvert.SerializeObject(dis2);                
                string ret = api.Post(ECRContext.UriApi, "UpdateDiscounts", ddis2);                
                if (ret.Length >= 6 && string.Compare(ret.Substring(0, 6), "eroare", true) == 0)
                    throw new Exception(ret);

                // All rows are marked saved only after the post succeeds; on failure they keep
                // their added, updated or deleted state.
                foreach (Discount ds in discounts) ds.State = ObjectState.saved;
                return "";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Removed rows that were already stored are marked deleted, and the remaining list is
        /// posted at once. New rows are only marked added and reach the store later through
        /// DiscountValidation. Other actions, such as Reset, are ignored. Any error text is shown.
        /// </summary>
        private void Discounts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {            
            string rez = "";
            try
            {                
                if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    List<Discount> removed = new List<Discount>();
                    foreach (var item in e.OldItems)
                    {
                        Discount dis = (Discount)item;
                        if (dis.State != ObjectState.added)
                        {
                            dis.State = ObjectState.deleted;
                            removed.Add(dis);
                        }
                    }
                    rez = UpdateDiscounts();
                }
                else if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    foreach (var item in e.NewItems)
                        ((Discount)item).State = ObjectState.added;                   
                }                
            }
            catch (Exception e1)
            {
                rez = e1.Message;
            }

            if (rez != "")
                MessageBox.Show( rez );
        }

        /// <summary>
        /// On Delete, clears the content of each selected cell. A column whose header contains
        /// Valoare sets Val to 0, the denumire column sets Nume to null, and any other column
        /// clears TipVis. Only values that actually change set upd, so at most one UpdateDiscounts
        /// call is made. For example, selecting a Val of 5 and an empty Nume clears only Val and
        /// posts once.
        /// </summary>
        private void gridDiscounts_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {                
                DataGrid tb = sender as DataGrid;
                if (tb == null) return;

                bool upd = false;
                foreach (DataGridCellInfo dc in tb.SelectedCells)
                {
                    Discount data = dc.Item as Discount;
                    // A cell of the blank new-item row holds no Discount.
                    if (data == null) continue;
                    string title = (string)dc.Column.Header;
                    if (title.IndexOf("Valoare", StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        if (data.Val != 0)
                        {
                            data.Val = (decimal)0;
                            upd = true;
                        }
                    }
                    else if (string.Compare(title, "denumire", true) == 0)
                    {
                        if (!string.IsNullOrWhiteSpace(data.Nume))
                        {
                            data.Nume = null;
                            upd = true;
                        }
                    }
                    else
                    {
                        if (data.TipVis != null)
                        {
                            data.TipVis = null;
                            upd = true;
                        }
                    }
                }

                if (upd)
                {
                    string err = UpdateDiscounts();
                    if (err != "")
                        MessageBox.Show(err);
                }
            }
        }

        /// <summary>
        /// Grid row wrapper for one discount, raising PropertyChanged for Val, Nume and TipVis;
        /// changes to State and Nr are not notified.
        /// </summary>
        public class Discount : IEditableObject, IDataObjectState, INotifyPropertyChanged
        {
            decimal mVal;
            public decimal Val
            {
                get { return mVal; }
                set
                {
                    mVal = value;
                    OnPropertyChanged("Val");
                }
            }
            string mNume;
            public string Nume
            {
                get { return mNume; }
                set
                {
                    mNume = value;
                    OnPropertyChanged("Nume");
                }
            }
            byte? mTipVis;
            public byte? TipVis
            {
                get { return mTipVis; }
                set
                {
                    mTipVis = value;
                    OnPropertyChanged("TipVis");
                }
            }

            private ObjectState mState = ObjectState.none;
            public ObjectState State { get { return mState; } set { mState = value; } }

            /// <summary>
            /// Snapshot taken by BeginEdit; CancelEdit copies Nr, Val, Nume and TipVis back from
            /// it, and EndEdit drops it.
            /// </summary>
            private Discount backupCopy;
            private bool inEdit;

            public int Nr { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            public bool IsEditing
            {
                get { return inEdit; }
            }

            public Discount Original
            {
                get { return backupCopy; }
            }

            public void BeginEdit()
            {
                // Repeated BeginEdit calls during one edit are ignored, so the first snapshot is
                // kept.
                if (inEdit) return;
                inEdit = true;
                backupCopy = this.MemberwiseClone() as Discount;
            }

            public void CancelEdit()
            {
                if (!inEdit) return;
                inEdit = false;               
                this.Nr = backupCopy.Nr;
                this.Val = backupCopy.Val;
                this.Nume = backupCopy.Nume;
                this.TipVis = backupCopy.TipVis;               
            }

            public void EndEdit()
            {
                if (!inEdit) return;
                inEdit = false;
                backupCopy = null;
            }

            /// <summary>
            /// DiscountVisibility.Default maps to a null TipVis; any other value is stored as its
            /// byte value.
            /// </summary>
            public void ImportFrom(ECRData.Discount dis)
            {
                Val = dis.Value;
                Nume = dis.Denumire;                
                if (dis.DiscountVisible == DiscountVisibility.Default)
                    TipVis = null;
                else
                    TipVis = (byte)dis.DiscountVisible;
            }
        }
        #endregion

        private class TipDiscount
        {
            public byte Id { get; set; }
            public string Denumire { get; set; }
        }
    }
}
