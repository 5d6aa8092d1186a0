using System;
using System.Windows.Forms;

namespace SybeTix.ConfirmationUi.Win32
{
    /// <summary>
    /// The form's Allow once and Deny buttons.
    /// </summary>
    internal sealed class DecisionButton : Button
    {
        /// <summary>
        /// Raises Click as a user's click would, also on a form that was never shown, where
        /// PerformClick does nothing; like a user's click, it does nothing while disabled.
        /// </summary>
        internal void InvokeForSelfTest()
        {
            if (Enabled)
            {
                OnClick(EventArgs.Empty);
            }
        }
    }
}
