/*
 * License request body: credentials, container type, hash of the old license and its optional
 * expiration date.
 */
using System;

namespace QuaneVex.Extension.Intern.Seias
{
    class LicenseFileRequest: AuthInfo
    {
        public SEContainerType ContainerType;

        public string MD5;

        public DateTime? ExpirationDate;

    }
}
