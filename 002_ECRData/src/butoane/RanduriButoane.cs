/*
 * Splits a flat list of place or route objects into rows of seven cells for a paged button grid,
 * and serves slices of those rows through the page-control contract. filldata rebuilds the shared
 * RandList and marks each cell enabled from the object it holds. It must run before GetTotalCount
 * and GetRecordsBy, which only read that list. Rand holds one row and can look up a cell by its
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaisyLib;
using ECRData;

namespace ECRData.butoane
{
    public class RanduriButoane : IPageControlContract
    {
        /// <summary>
        /// Holds the rows built by the last filldata call; it is cleared and refilled there, and
        /// the same list instance is returned to the caller.
        /// </summary>
        List<Rand> RandList = new List<Rand>();

        public List<Rand> filldata(List<object> ls)
        {
            RandList.Clear();
            var rand = new Rand();
            // Each pass takes seven items: a full group is added inside the loop, while an
            // incomplete final group breaks out before Add. With 10 items, i=0 adds a full row,
            // then i=7 fills cells 1-3 from indices 7-9 and breaks at i+3=10.
            for(int i=0;i<ls.Count;i+=7)
            {
                rand = new Rand();
                rand.cell1 = ls[i];
                if (i + 1 >= ls.Count)
                    break;
                rand.cell2 = ls[i + 1];
                if (i + 2 >= ls.Count)
                    break;
                rand.cell3 = ls[i + 2];
                if (i + 3 >= ls.Count)
                    break;
                rand.cell4 = ls[i + 3];
                if (i + 4 >= ls.Count)
                    break;
                rand.cell5 = ls[i + 4];
                if (i + 5 >= ls.Count)
                    break;
                rand.cell6 = ls[i + 5];
                if (i + 6 >= ls.Count)
                    break;
                rand.cell7 = ls[i + 6];
                RandList.Add(rand);
                UpdateEnabledCells(rand);
            }
            // Adds the partial last row left by the break. With 10 items, 10%7=3, so the row is
            // added and there are 2 rows; with 14 or 0 items nothing is added here.
            if (ls.Count % 7 != 0) { RandList.Add(rand); UpdateEnabledCells(rand); }
            return RandList;
        }

        private void UpdateEnabledCells(Rand randobj)
        {
            // Only cell1 decides the rule for the whole row: a Localitate there selects the place
            // rules, and anything else, including null, selects the route rules.
            var loc = randobj.cell1 as Localitate;
            if(loc==null)
            {
                UpdateEnabledCellsTrasee(randobj);
                return;
            }
            else
            {
                randobj.enabled1 = loc.Enabled;

                loc = randobj.cell2 as Localitate;
                if (loc != null)
                    randobj.enabled2 = loc.Enabled;
                loc = randobj.cell3 as Localitate;
                if (loc != null)
                    randobj.enabled3 = loc.Enabled;
                loc = randobj.cell4 as Localitate;
                if (loc != null)
                    randobj.enabled4 = loc.Enabled;
                loc = randobj.cell5 as Localitate;
                if (loc != null)
                    randobj.enabled5 = loc.Enabled;
                loc = randobj.cell6 as Localitate;
                if (loc != null)
                    randobj.enabled6 = loc.Enabled;
                loc = randobj.cell7 as Localitate;
                if (loc != null)
                    randobj.enabled7 = loc.Enabled;
            }
        }

        private void UpdateEnabledCellsTrasee(Rand randobj)
        {
            // Every cell must be null or a Traseu, as the direct cast requires. A cell is enabled
            // only when it holds a route with a non-blank Denumire, so the empty cells of a
            // partial row end up disabled.
            var trs = (Traseu)randobj.cell1;
            randobj.enabled1 = trs != null && !string.IsNullOrWhiteSpace(trs.Denumire);
            trs = (Traseu)randobj.cell2;
            randobj.enabled2 = trs != null && !string.IsNullOrWhiteSpace(trs.Denumire);
            trs = (Traseu)randobj.cell3;
            randobj.enabled3 = trs != null && !string.IsNullOrWhiteSpace(trs.Denumire);
            trs = (Traseu)randobj.cell4;
            randobj.enabled4 = trs != null && !string.IsNullOrWhiteSpace(trs.Denumire);
            trs = (Traseu)randobj.cell5;
            randobj.enabled5 = trs != null && !string.IsNullOrWhiteSpace(trs.Denumire);
            trs = (Traseu)randobj.cell6;
            randobj.enabled6 = trs != null && !string.IsNullOrWhiteSpace(trs.Denumire);
            trs = (Traseu)randobj.cell7;
            randobj.enabled7 = trs != null && !string.IsNullOrWhiteSpace(trs.Denumire);

        }

        #region IPageControlContract Members

        public uint GetTotalCount()
        {
            return (uint)RandList.Count;
        }

        public ICollection<object> GetRecordsBy(uint StartingIndex, uint NumberOfRecords, object FilterTag)
        {
            // A start at or past the end returns an empty list instead of throwing.
            if (StartingIndex >= (uint)RandList.Count)
            {
                return new List<object>();
            }
            var randuri = new List<Rand>();
            double height = System.Windows.SystemParameters.PrimaryScreenHeight;
            // Copies at most NumberOfRecords rows from StartingIndex and stops at the end; with 4
            // rows, start 2 and count 3 return rows 2 and 3.
            for (int i = (int)StartingIndex; i < RandList.Count && i < (long)(StartingIndex + NumberOfRecords); i++)
            {
                randuri.Add(RandList[i]);
            }
            return randuri.ToList<object>();
        }
        #endregion
    }

    public class Rand
    {
        public object cell1 { get; set; }
        public object cell2 { get; set; }
        public object cell3 { get; set; }
        public object cell4 { get; set; }
        public object cell5 { get; set; }
        public object cell6 { get; set; }
        public object cell7 { get; set; }
        public bool enabled1 { get; set; }
        public bool enabled2 { get; set; }
        public bool enabled3 { get; set; }
        public bool enabled4 { get; set; }
        public bool enabled5 { get; set; }
        public bool enabled6 { get; set; }
        public bool enabled7 { get; set; }

        /// <summary>
        /// Returns the first of cells 1-7 whose Denumire equals sden, ignoring case, or null if
        /// none matches.
        /// </summary>
        public object GetObject(string sden)
        {
            if (Compare(cell1, sden)) return cell1;
            if (Compare(cell2, sden)) return cell2;
            if (Compare(cell3, sden)) return cell3;
            if (Compare(cell4, sden)) return cell4;
            if (Compare(cell5, sden)) return cell5;
            if (Compare(cell6, sden)) return cell6;
            if (Compare(cell7, sden)) return cell7;
            return null;
        }

        /// <summary>
        /// Only Traseu and Localitate cells can match; null and other objects always compare false.
        /// </summary>
        private bool Compare(object cell, string sden)
        {
            if (cell == null)
                return false;

            var trs = cell as Traseu;
            if (trs != null)
            {
                if (string.Compare(trs.Denumire, sden,true)==0)
                    return true;
                return false;
            }
            var loc = cell as Localitate;
            if (loc != null)
            {
                if (string.Compare(loc.Denumire, sden, true)==0)
                    return true;
                return false;
            }
            return false;
        }

        public Rand()
        {
            // Every cell starts enabled, and the place rules in UpdateEnabledCells overwrite only
            // the cells that hold a Localitate.
            enabled1 = enabled2 = enabled3 = enabled4 = enabled5 = enabled6 = enabled7 = true;

        }

    }
}
