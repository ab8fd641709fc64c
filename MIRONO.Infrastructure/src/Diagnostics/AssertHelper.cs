/*
 * Formats an assertion message with the invariant culture and sends it as a warning through
 * TraceHelper. If the format string is malformed or an argument is null, the exception text goes
 * to the console and a fallback message that quotes the raw format is traced instead.
 */
using System;
using System.Globalization;

namespace MIRONO.Infrastructure.Diagnostics
{
    public static class AssertHelper
    {
        public static void Assert(String message)
        {

        }
        public static void Assert(string format, params object[] args)
        {
            String Mesg = "";
            try
            {
                Mesg = String.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException ex)
            {
                Console.WriteLine(ex.Message);
                Mesg = "Bad Message Format " + format;
            }
            catch (ArgumentNullException ex)
            {
                Console.WriteLine(ex.Message);
                Mesg = "Bad Message Argument " + format;
            }
            finally
            {
                // This runs in the finally block, so a warning is traced whether formatting
                // succeeded or a fallback text was chosen.
                TraceHelper.WriteWarning("Assert; " +Mesg);
            }
        }
    }
}
