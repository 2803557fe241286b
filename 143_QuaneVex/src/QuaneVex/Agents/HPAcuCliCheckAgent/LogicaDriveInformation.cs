/*
 * Holds one logical drive's status, name, mount points and parity text. It also carries a one-way
 * flag for unrecoverable errors.
 */
using System;

namespace QuaneVex.Agents.HPAcuCliCheckAgent
{
    public class LogicaDriveInformation
    {
        private string status;
        private string parityInitalization;
        /// <summary>
        /// The flag starts false and has no public setter. It changes only through
        /// setUnrecoverableErrors.
        /// </summary>
        private bool unrecoverableErrorsDetected = false;

        private string diskname;
        private string mountPoints;
        private string multiDomainState;

        public string ParityInitalization
        {
            get { return parityInitalization; }
            set { parityInitalization = value; }
        }

        public bool UnrecoverableErrors
        {
            get { return unrecoverableErrorsDetected; }
        }

        /// <summary>
        /// state is trimmed and then compared ordinally, case-sensitively, with "Detected". So "
        /// Detected " sets the flag, while "Not Detected" or "detected" leave it unchanged. The
        /// flag is never reset to false, and a null state throws.
        /// </summary>
        public void setUnrecoverableErrors(String state)
        {
            if (state.Trim().Equals("Detected"))
                unrecoverableErrorsDetected = true;
        }
        
        public string Status
        {
            get { return status; }
            set { status = value; }
        }

        public string Diskname
        {
            get { return diskname; }
            set { diskname = value; }
        }


        public string MountPoints
        {
            get { return mountPoints; }
            set { mountPoints = value; }
        }

        public string MultiDomainState
        {
            get { return multiDomainState; }
            set { multiDomainState = value; }
        }

    }
}
