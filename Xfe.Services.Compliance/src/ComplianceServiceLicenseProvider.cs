/*
 * Grants a license to an instance that implements ILicenseUsage by checking out its feature name
 * through LicenseHelper. An error code of 0 yields a FlexeraLicense carrying the license path and
 * the expiration days; every other outcome returns null. LicenseManager.Validate calls GetLicense
 * for XfeComplianceService through that class's LicenseProvider attribute, and it turns a null
 * result into a LicenseException.
 */
namespace Xfe.Services.Compliance
{
    #region Using Directives

using System;
using System.ComponentModel;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Licensing;

    #endregion

    public class ComplianceServiceLicenseProvider : LicenseProvider
    {
        #region Methods

public override License GetLicense(LicenseContext context, Type type, object instance, Boolean allowExceptions)
        {
            // An instance without a feature name to check out gets no license.
            if (!(instance is ILicenseUsage featureuser)) return null;

#pragma warning disable CS0618
            FlexeraCheckOut checkfeature = LicenseHelper.CheckOutFlexeraLicense(featureuser.FeatureName);
#pragma warning restore CS0618
            if (checkfeature == null) return null;

            if (checkfeature.ErrorCode == 0)
            {
                TraceHelper.WriteInfo("GetLicense; Got license for " + featureuser.FeatureName);
                var license = new FlexeraLicense(featureuser.FeatureName,
                    LicenseHelper.GetLicensePath(featureuser.FeatureName),
                    checkfeature.ExpirationDays);
                return license;
            }

            // The checkout's DFlag is logged here, not its error code.
            TraceHelper.WriteError("GetLicense; License file error: " + $"{checkfeature.DFlag}");
            return null;
        }

        #endregion
    }
}
