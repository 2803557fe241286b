/*
 * Declares setters that each take a lastDecision flag and a time choice, from now through very
 * long, custom minutes or explicit dates, plus a startup-blocked check.
 */
using System;

namespace QuaneVex.Interfaces.Utilities
{
    public interface IReviveFileWriter
    {
        void setNow(bool lastDecision);
        void setCustom(bool lastDecision, double minutesInFuture);
        void setShort(bool lastDecision);
        void setNormal(bool lastDecision);
        void setLong(bool lastDecision);
        void setVeryLong(bool lastDecision);
        void setDate(bool lastDecision, DateTime shutdownDate, DateTime reviveDate);

        bool isStartupBlocked();
    }
}
