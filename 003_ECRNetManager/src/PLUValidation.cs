/*
 * Validates an edited price entry (PLU) from a DataGrid binding group and, when it passes, tells
 * the enclosing route window that data changed. ListaPLUWrapper passes the ucListaPLU control to
 * the rule. The rule reads the control's Preturi to find duplicates and walks up the control's
 * visual tree to reach TraseuWin.
 */
namespace ECRNetManager
{
  using System.Linq;
  using System.Windows.Controls;
  using System.Windows;
  using System.Windows.Data;
  using System.Windows.Media;
  using ECRData;
  /// <summary>
  /// Derives from DependencyObject so the control reference can be set through a WPF binding,
  /// because properties on a ValidationRule are plain CLR properties and cannot be binding targets.
  /// </summary>
  public class ListaPLUWrapper : DependencyObject
  {
    public ucListaPLU ListaPLUControl
    {
      get { return (ucListaPLU)GetValue(ListaPLUControlProperty); }
      set { SetValue(ListaPLUControlProperty, value); }
    }

    // Using a DependencyProperty as the backing store for ListaPLUControl.  This enables animation, styling, binding, etc...
    public static readonly DependencyProperty ListaPLUControlProperty =
        DependencyProperty.Register("ListaPLUControl", typeof(ucListaPLU), typeof(ListaPLUWrapper), new FrameworkPropertyMetadata(null));
  }

  public class PLUValidation : ValidationRule
  {
    public ListaPLUWrapper PWrapper { get; set; }
    public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
    {
      BindingGroup bg = value as BindingGroup;
      PLU plu = (value as BindingGroup).Items[0] as PLU;
      if (!plu.IsEditing)
        return ValidationResult.ValidResult;

      // Stays null until a problem is found, and each later message is appended after a newline;
      // for example, IdPlec -1 with Pret -5 gives the departure message, a newline, then the price
      // message.
      string firstmsg = null;
      if (plu.IdPlec < 0)
        firstmsg = "Lipseste localitatea de plecare";
      if (plu.IdSos < 0)
      {
        if (firstmsg != null) firstmsg += "\n"; 
        else 
          firstmsg = "";
        firstmsg += "Lipseste localitatea de sosire";
      }
      if (plu.Pret < 0)
      {
        if (firstmsg != null)
          firstmsg += "\n"; 
        else
          firstmsg = "";
        firstmsg += "Pret invalid (trebuie sa fie mai mare sau egal cu 0)";
      }
      if (firstmsg != null)
        return new ValidationResult(false, firstmsg);
      if (plu.IdPlec == plu.IdSos)
        return new ValidationResult(false, "Localitatea de plecare si cea de sosire trebuie sa difere.");

      ObjectCollection<PLU> list = PWrapper.ListaPLUControl.Preturi;
      // ReferenceEquals skips the row being validated, so only another entry with the same
      // departure and arrival counts as a duplicate.
      PLU tmp = list.FirstOrDefault(p => (!object.ReferenceEquals(p, plu) && p.IdPlec == plu.IdPlec && p.IdSos == plu.IdSos));
      if (tmp != null)
        return new ValidationResult(false, "Exista deja acest PLU");
      // Climbs to the first TraseuWin ancestor; tmpObj ends null if there is none, and then no
      // window state is touched.
      DependencyObject tmpObj = PWrapper.ListaPLUControl;
      while (tmpObj != null)
      {
        if (tmpObj.GetType() == typeof(TraseuWin))
        {
          break;
        }
        tmpObj = VisualTreeHelper.GetParent(tmpObj);
      }
      if (tmpObj != null)
      {
        TraseuWin tw = (TraseuWin)tmpObj;
        if (tw != null && tw.IdFirma != null)
        {
          tw.btSave.IsEnabled = true;
        }
        // Skipped when the route is marked Deleted.
        if (tw.Traseul.State != ObjectState.Deleted)
          TraseuWin.SetFileChanged();

        if (tw != null)
          tw.CheckTraseuIsEmpty();
      }
      return ValidationResult.ValidResult;
    }
  }
}
