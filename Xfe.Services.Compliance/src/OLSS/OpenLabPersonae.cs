/*
 * Builds the OpenLAB roles from fixed permission arrays. Each role starts from its base Role value
 * and adds the basic permissions plus the set for that role. Administrator and Servicer both
 * receive the administrator set. Scientist and Technician receive their own sets, and SuperUser is
 * handed back with nothing added here.
 */
namespace Xfe.Services.Compliance.OLSS
{
    using System.Linq;
    using MIRONO.Client.Domain;
    using MIRONO.Infrastructure;
    using MIRONO.Infrastructure.Security;
    #region Using Directives

    #endregion

    #pragma warning disable 1591
    /// <summary>
    /// Static fields are set up in the order they are written, so the permission arrays must stay
    /// above the role fields that read them; moved below, the roles would be built from null
    /// arrays.
    /// </summary>
    public static class OpenLabPersonae
    {
        /// <summary>
        /// Permissions given to every role built here except SuperUser. None of them is repeated in
        /// the role sets below, so joining them with Concat adds no duplicates.
        /// </summary>
        static Permission[] BasicPermissions = new[] {Permission.Manual, Permission.View3D, Permission.BarChart, Permission.Help, Permission.Scan, Permission.AutoScale, Permission.RestoreView, Permission.ToggleMode, Permission.Demo, Permission.SetName, Permission.ProcessedImageView, Permission.PanningZoomingForm, Permission.FullScreenForm, Permission.DeliveryImaging, Permission.DeliveryPhotometry, Permission.StopFocus, Permission.AutoFocus, Permission.NamingForm, Permission.CoachingSampleInsertion, Permission.ResultsForm, Permission.BasePlateForm};
        /// <summary>
        /// Every permission in this set is also in the scientist set, so a Technician ends up with
        /// a subset of a Scientist's permissions.
        /// </summary>
        static Permission[] TechnicianRoleSet = new[] {Permission.ViewConfiguration, Permission.ViewCalibrate, Permission.ViewCalibrateHistoric, Permission.PauseImaging, Permission.PausePhotometry, Permission.StopImaging, Permission.StopPhotometry};
        /// <summary>
        /// Every permission in this set is also in the administrator set.
        /// </summary>
        static Permission[] ScientistRoleSet = new[] {Permission.ViewConfiguration, Permission.ViewCalibrate, Permission.ViewCalibrateHistoric, Permission.ViewVideo, Permission.SaveVideo, Permission.Pause4Wells, Permission.InternalStandards, Permission.PauseImaging, Permission.PausePhotometry, Permission.StopImaging, Permission.StopPhotometry, Permission.TMED, Permission.TMRMConsumptionRates, Permission.NotificationConfiguration, Permission.OpenI3DImagingFiles, Permission.FBFConfiguration, Permission.InstrumentProject, Permission.WFTimingForm, Permission.TimingForm, Permission.GoalsForm, Permission.ResultsBriefForm, Permission.ChangeAlias, Permission.ChangeManifestation, Permission.RunWF, Permission.Integration, Permission.CoachingRunReveal, Permission.SortForm, Permission.CalibrationMenu, Permission.OpenRaw};
        /// <summary>
        /// Used for both Administrator and Servicer, so a change here changes both roles. It holds
        /// every scientist permission plus configuration, calibration, cost sheet, workflow and
        /// package control permissions.
        /// </summary>
        static Permission[] AdminRoleSet = new[] {Permission.Extract, Permission.Import, Permission.FBFVerificationConfiguration, Permission.ViewConfiguration, Permission.ImportWF, Permission.ManageWF, Permission.SaveConfiguration, Permission.Configuration, Permission.ConfigurationHistorical, Permission.ViewCalibrate, Permission.ViewCalibrateHistoric, Permission.Calibrate, Permission.FBFCalibrate, Permission.FBFCalibrateNoCalBits, Permission.FBFCalibrateHistoric, Permission.InjectHistoric, Permission.ViewWells, Permission.InjectionConfiguration, Permission.SaveWells, Permission.ViewCostSheet, Permission.SetDose, Permission.WriteCostSheet, Permission.DeleteCostSheet, Permission.ValidateCostSheet, Permission.ViewVideo, Permission.SaveVideo, Permission.ConfigureInstrument, Permission.ExitPackage, Permission.Feedback, Permission.SearchWF, Permission.RestartPackage, Permission.StartStop, Permission.Pause4Wells, Permission.InternalStandards, Permission.PauseImaging, Permission.PausePhotometry, Permission.StopImaging, Permission.StopPhotometry, Permission.TMED, Permission.TMRMConsumptionRates, Permission.NotificationConfiguration, Permission.OpenI3DImagingFiles, Permission.FBFConfiguration, Permission.InstrumentProject, Permission.WFTimingForm, Permission.TimingForm, Permission.GoalsForm, Permission.ResultsBriefForm, Permission.ChangeAlias, Permission.ChangeManifestation, Permission.RunWF, Permission.Integration, Permission.CoachingRunReveal, Permission.SortForm, Permission.CalibrationMenu, Permission.OpenRaw};


        /// <summary>
        ///     Gets the SuperUser Role object.
        /// </summary>
        /// /// <value>
        ///     The SuperUser Role object.
        /// </value>
        public static Role SuperUser => Role.SuperUser;

        /// <summary>
        ///     Gets the Administrator Role object.
        /// </summary>
        /// /// <value>
        ///     The Administrator Role object.
        /// </value>
        public static Role Administrator = Role.Administrator.AddPermission(BasicPermissions.Concat(AdminRoleSet));

        /// <summary>
        ///     Gets the Servicer Role object.
        /// </summary>
        /// /// <value>
        ///     The Servicer Role object.
        /// </value>
        public static Role Servicer = Role.Servicer.AddPermission(BasicPermissions.Concat(AdminRoleSet));

        /// <summary>
        ///     Gets the Scientist Role object.
        /// </summary>
        /// /// <value>
        ///     The Scientist Role object.
        /// </value>
        public static Role Scientist= Role.Scientist.AddPermission(BasicPermissions).AddPermission(ScientistRoleSet);

        /// <summary>
        ///     Gets the Technician Role object.
        /// </summary>
        /// /// <value>
        ///     The Technician Role object.
        /// </value>
        public static Role Technician= Role.Technician.AddPermission(BasicPermissions).AddPermission(TechnicianRoleSet);
    }
    #pragma warning restore 1591
}
