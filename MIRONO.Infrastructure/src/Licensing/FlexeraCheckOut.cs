/*
 * Immutable result of a license check-out, holding an error code, DFlag and a number of expiration
 * days that only the constructor sets.
 */
namespace MIRONO.Infrastructure.Licensing
{
    public class FlexeraCheckOut
    {
        public int ExpirationDays
        {
            get;
        }

        public int DFlag
        {
            get;
        }

        public int ErrorCode
        {
            get;
        }

        /// <summary>
        /// Any omitted argument defaults to 0 for the error code and DFlag, and to -1 for
        /// ExpirationDays.
        /// </summary>
        public FlexeraCheckOut(int errcode = 0, int dflag = 0, int expiry = -1)
        {
            this.ErrorCode = errcode;
            this.DFlag = dflag;
            this.ExpirationDays = expiry;
        }
    }
}
