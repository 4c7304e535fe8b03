/*
 * Validates the retur check box of a Traseu grid row and applies it. Checking links the selected
 * Traseu to the one in the row above through IdTur, and unchecking clears that link. The ucConfig
 * ancestor decides the mode. With a Firma the change is saved at once through
 * ECRContext.SaveTraseu; without one the file is only marked changed.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using ECRData;
using System.Globalization;
using System.Windows.Input;
using System.Windows.Media;

namespace ECRNetManager
{  
    public class ReturValidation : ValidationRule
    {
        public DataGridWrapper Grid { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if ((Grid == null) || (Grid.dataGrid == null)) return ValidationResult.ValidResult;

            DataGrid g = Grid.dataGrid;
            if (g.SelectedIndex < 0) return ValidationResult.ValidResult;
            DataGridRow gr = (DataGridRow)g.ItemContainerGenerator.ContainerFromIndex(g.SelectedIndex);
            DependencyObject parentObject = gr;
            // Walks up the visual tree from the selected row to the first ucConfig; if none is
            // found, ucc stays null and the file-changed path is taken.
            while ((parentObject != null) && !(parentObject is ucConfig))
                parentObject = VisualTreeHelper.GetParent(parentObject) as DependencyObject;

            ucConfig ucc = null;
            if (parentObject != null) ucc = parentObject as ucConfig;

            Traseu tr = gr.DataContext as Traseu;

            // Unchecking clears the outbound link; only when a link existed is it saved (offline: file marked changed).
            if (!(bool)value)
            {
                if (tr.IdTur != null)
                {
                    tr.IdTur = null;
                    tr.Retur = false;
                    if ((ucc != null) && (ucc.Firma != null)) return SaveTraseu(tr, ucc.Firma.Id);
                    TraseuWin.SetFileChanged();
                }
                return ValidationResult.ValidResult;
            }

            // The first row has no row above to pair with, so checking it always fails.
            if (g.SelectedIndex == 0) return new ValidationResult(false, "Traseul anterior trebuie sa fie de TUR");

            gr = (DataGridRow)g.ItemContainerGenerator.ContainerFromIndex(g.SelectedIndex - 1);
            Traseu trPre = gr.DataContext as Traseu;

            // If the row above holds no Traseu, the check passes without setting any link.
            if (trPre == null)
            {
                if ((ucc == null)||(ucc.Firma==null))
                {
                    TraseuWin.SetFileChanged();
                }                    
                return ValidationResult.ValidResult;
            }
            else
            {                
                if (trPre.Retur)
                    return new ValidationResult(false, "Traseul anterior trebuie sa fie de TUR");
                else
                {
                    // The link is made only to a row above whose Retur is false; Retur itself is
                    // set true only on the saving path.
                    tr.IdTur = trPre.Id;
                    if ((ucc == null) || (ucc.Firma == null))
                    {
                        TraseuWin.SetFileChanged();
                        return ValidationResult.ValidResult;
                    }
                    else
                    {
                        tr.Retur = true;
                        return SaveTraseu(tr, ucc.Firma.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the wait cursor for the save and clears it on both success and exception; the
        /// exception message becomes the failed result.
        /// </summary>
        private ValidationResult SaveTraseu(Traseu tr, int idFirma)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                tr.ECRContext.SaveTraseu(tr, idFirma, false, true);
                Mouse.OverrideCursor = null;
                return ValidationResult.ValidResult;
            }
            catch (Exception e)
            {
                Mouse.OverrideCursor = null;
                return new ValidationResult(false, e.Message);
            }
        }
    }

}
