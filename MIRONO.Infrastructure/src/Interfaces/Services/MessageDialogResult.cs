/*
 * Dialog outcomes with fixed values 0 to 6. They hold both a True and False pair and an
 * Affirmative and Negative pair, plus No, Ok and Cancel.
 */
namespace MIRONO.Infrastructure.Interfaces.Services
{
    public enum MessageDialogResult
    {
        True = 0,
        False = 1,
        Cancel = 2,
        Affirmative = 3,
        Negative = 4,
        No = 5,
        Ok = 6
    }
}
