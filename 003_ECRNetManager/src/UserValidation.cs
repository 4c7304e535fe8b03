/*
 * Validates edited User rows in the users grid and, once they pass, persists them. The instance
 * Validate, used as a binding rule, lets bool values through and takes the User from a
 * BindingGroup. It skips users not being edited and hands the rest to the static Validate with the
 * context from ECRContextW. The static Validate checks the user's own fields, then uniqueness
 * against ctx.Users, then PIN format. On success it either marks the local file changed or saves
 * through ctx.SaveUser, so passing validation has a saving side effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using ECRData;
using System.Windows;
using System.Windows.Input;

namespace ECRNetManager
{
    public class UserValidation : ValidationRule
    {
        public ECRContextWrapper ECRContextW { get; set; }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // A null wrapper or value fails before any cast is attempted.
            if (ECRContextW == null || value == null)
                return new ValidationResult(false, "Eroare context program");
            else if (value.GetType() == typeof(bool))
            {
                return ValidationResult.ValidResult;
            }
            else if (value.GetType() == typeof(System.Windows.Data.BindingGroup))
            {
                // The row's User is taken as the first item of the binding group.
                ECRData.User oUser = (ECRData.User)((System.Windows.Data.BindingGroup)value).Items[0];
                if (!oUser.IsEditing)
                    return ValidationResult.ValidResult;
                else
                    return Validate(oUser, ECRContextW.ECRContext);
            }
            else
                return new ValidationResult(false, "Eroare context");
        }

        /// <summary>
        /// Checks run cheapest first and each failure returns at once, so a rejected user is never
        /// re-marked or saved.
        /// </summary>
        public static ValidationResult Validate(ECRData.User user, ECRData.ECRContext ctx)
        {
            if (string.IsNullOrWhiteSpace(user.UserName)) 
                return new ValidationResult(false, "Lipseste UserName");
            else if (user.UserName.Length > 32)
                return new ValidationResult(false, "UserName depaseste 32 de caractere");
            else if (((user.Sofer) || (user.Casier)) && (string.IsNullOrWhiteSpace(user.Pwd)))
                return new ValidationResult(false, "Soferii si casierii trebuie sa aibe parola");

            // Reference inequality excludes the edited object itself; the comparison ignores case,
            // so "ABC" and "abc" count as the same UserName.
            List<User> ueq = ctx.Users
                .Where(x => (x != user) && (string.Compare(x.UserName, user.UserName, true) == 0)).ToList<User>();
            if (ueq.Count > 0) return new ValidationResult(false, "Exista deja o persoana cu acest UserName");

            if ((user.Sofer) || (user.Casier))
            {
                // PIN uniqueness is enforced only among drivers and cashiers, and the comparison
                // goes through PwdEquals.
                List<User> ue2 = ctx.Users.Where(x => (x != user) && ((x.Casier || x.Sofer) && x.PwdEquals(user.Pwd))).ToList<User>();
                if (ue2.Count > 0) return new ValidationResult(false, "Exista deja o persoana cu acest Cod Pin");

                // Runs after the uniqueness check, so a PIN that is both taken and non-numeric
                // reports the duplicate first; char.IsDigit also accepts non-ASCII Unicode decimal
                // digits.
                for (int i = 0; i < user.Pwd.Length; i++)
                {
                    if (!char.IsDigit(user.Pwd[i]))
                        return new ValidationResult(false, "Pentru Soferi si Casieri Codul Pin este format doar din cifre");
                }
            }

            // Only a Read state is promoted, so other states are left as they are for the save.
            if (user.State == ObjectState.Read) user.State = ObjectState.BindingUpd;

            // Without a firm id nothing is saved here; the change is only flagged through
            // TraseuWin.
            if (!ctx.IdFirma.HasValue)
                TraseuWin.SetFileChanged();
            else
            {
                try
                {
                    // The wait cursor is cleared on both the success and the exception path.
                    Mouse.OverrideCursor = Cursors.Wait;
                    ctx.SaveUser(user, false);
                    Mouse.OverrideCursor = null;
                }
                catch (Exception ex)
                {
                    Mouse.OverrideCursor = null;
                    MessageBox.Show(ex.Message, "Eroare salvare date");
                    // A save error is both shown and returned, so the binding keeps the row
                    // invalid.
                    return new ValidationResult(false, ex.Message);
                }
            }

            return ValidationResult.ValidResult;
        }

    }
}
