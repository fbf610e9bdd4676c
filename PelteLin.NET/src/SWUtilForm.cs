/*
 * Shows a given text in a WinForms ComboBox, adding it as the first item when no item matches it
 * exactly.
 */
using System;
using System.Windows.Forms;

namespace PelteLin.NET
{
    public class SWUtilForm
    {

        //************************************************************************
        public static void SetTextInCombo(ComboBox cb, String textToSet)
        //************************************************************************
        {
            // A null combo box is ignored.
            if (cb != null)
            {
                if (String.IsNullOrEmpty(textToSet))
                {
                    // Empty or null text clears the selection.
                    cb.SelectedIndex = -1;
                }
                else
                {
                    // FindStringExact ignores case, so "abc" matches an item "ABC" and nothing is
                    // added.
                    int index = cb.FindStringExact(textToSet);
                    if (index < 0)
                    {
                        // if name doesnt exist yet, then add it
                        cb.Items.Insert(0, textToSet);
                    }
                    // Set after any insert, so the text exists as an item.
                    cb.Text = textToSet;
                }
            }
        }
    }
}
