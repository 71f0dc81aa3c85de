/*
 * Builds an organization service that runs as the organization's system user. It first opens a
 * service as the calling user and queries the organization set through CrmContext. From the first
 * organization record it reads SystemUserId, then asks the same factory for a service under that
 * id.
 */
namespace TuneMultiCheckBox.Utils
{
    using System;
    using System.Linq;
    using Microsoft.Xrm.Sdk;
    using TuneMultiCheckBox.Entities;

    public static class OrganizationServiceHelper
    {
        public static IOrganizationService CreateOrganizationServiceAsSystemUser(
            this IOrganizationServiceFactory organizationServiceFactory,
            Guid currentUserId)
        {
            var currentOrgService = organizationServiceFactory.CreateOrganizationService(currentUserId);
            var currentOrgContext = new CrmContext(currentOrgService);

            var systemUserId = currentOrgContext.GetSystemUserId();

            return organizationServiceFactory.CreateOrganizationService(systemUserId);
        }

        private static Guid GetSystemUserId(this CrmContext orgContext)
        {
            // Uses the first organization row. A missing row or a missing SystemUserId throws a
            // NullReferenceException.
            var org = orgContext.OrganizationSet.FirstOrDefault();
            if (org == null)
            {
                throw new NullReferenceException("org is null");
            }

            var systemUser = org.SystemUserId;
            if (!systemUser.HasValue)
            {
                throw new NullReferenceException("systemUser is null");
            }            

            return systemUser.Value;
        }
    }
}
