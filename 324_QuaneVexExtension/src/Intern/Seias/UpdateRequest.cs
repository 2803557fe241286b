/*
 * Update poll body: credentials plus the system start time given by the caller.
 */
using System;

namespace QuaneVex.Extension.Intern.Seias
{
    class UpdateRequest: AuthInfo

    {
        public DateTime SystemStartTime { get; set; }


    }
}
