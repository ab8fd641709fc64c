/*
 * Lists the directions a grid expander can take: none, next or previous.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Security.Permissions;

namespace GridExpander
{
    #region Enums
    public enum GridExpanderDirection { None, Next, Previous }
    #endregion
}
