/*
 * Tests the user manager, the security service and the compliance provider in programs composed
 * from the UserManager assembly inside ComposedProgram.RunInstalled. The permission manager test
 * builds its objects directly. Login events published on LoginPresentationEvent are collected into
 * a list, which shows whether they were raised and in what order. The compliant-software test
 * writes the setting with one program and disposes it, then composes a second program that reads
 * the setting as it starts. Two log-in attempts are made there, one while the shared services fail
 * to start and one after they have started.
 */
using System.Collections.Generic;
using System.Security;
using EvroZo;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Security;
using Mirono.Services.Security;
using Xfe.Services.Configuration.Tests;
using Xunit;

namespace Mirono.Services.Security.Tests
{
    public class SecurityTests
    {
        /// <summary>
        /// Login takes a SecureString, so the plain test text is appended to one character by
        /// character.
        /// </summary>
        private static SecureString Password(string text)
        {
            var password = new SecureString();
            foreach (var c in text) password.AppendChar(c);
            return password;
        }

        [Fact]
        public void AUser_LogsInAndOut_ThroughTheUserManager()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new ComposedProgram(typeof(UserManager).Assembly))
                {
                    var events = new List<LoginEvent>();
                    // Passing true keeps the subscriber strongly referenced, so the method-group
                    // delegate is not collected while the test runs.
                    program.Get<IEventAggregator>().GetEvent<LoginPresentationEvent>().Subscribe(events.Add, true);
                    var userManager = program.Get<IUserManager>();

                    Assert.True(userManager.Login("admin", Password("Secret-1")));
                    Assert.True(userManager.IsLoggedIn);
                    // CurrentUser is checked against the exact name that was passed to Login.
                    Assert.Equal("admin", userManager.CurrentUser);

                    userManager.Logout();

                    Assert.False(userManager.IsLoggedIn);
                    // Exactly one LoggedOn followed by one LoggedOff is expected; any extra or
                    // reordered event fails the test.
                    Assert.Equal(new[] { LoginEvent.LoggedOn, LoginEvent.LoggedOff }, events.ToArray());
                }
            });
        }

        [Fact]
        public void WithCompliantSoftware_AWrongPassword_IsRefused()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new ComposedProgram(typeof(UserManager).Assembly))
                {
                    // The value is stored as the string "True". This program is disposed at once,
                    // so the setting is read by the next program when it starts.
                    program.Get<IConfigurationService>().Set(ConfigurationSetting.UseCompliantSoftware, "True");
                }

                // The compliance providers are chosen when the program starts.
                using (var program = new ComposedProgram(typeof(UserManager).Assembly))
                {
                    var events = new List<LoginEvent>();
                    program.Get<IEventAggregator>().GetEvent<LoginPresentationEvent>().Subscribe(events.Add, true);
                    var userManager = program.Get<IUserManager>();

                    // The shared services are not installed here: their start fails inside the log in.
                    Assert.False(userManager.Login("scientist", Password("wrong")));
                    // Started, the shared services' sign-in refuses the password.
                    Assert.False(userManager.Login("scientist", Password("wrong")));

                    Assert.False(userManager.IsLoggedIn);
                    // Neither refused log-in publishes a presentation event.
                    Assert.Empty(events);
                }
            });
        }

        [Fact]
        public void WithoutCompliantSoftware_EveryOperationIsAllowed_ToTheSuperUser()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new ComposedProgram(typeof(UserManager).Assembly))
                {
                    // Without the compliance setting, RunAssay is allowed and the authorizing
                    // provider reports the SuperUser role.
                    Assert.True(program.Get<ISecurityService>().CanDo(Permission.RunAssay));
                    Assert.Equal(Role.SuperUser, program.Get<IXfeComplianceService>().Get<IAuthorizeUsers>().CurrentRole);
                }
            });
        }

        [Fact]
        public void ThePermissionSets_FollowTheUserName_ExactlyAsSpelled()
        {
            // The managers are keyed by the name as spelled: "operator" in lower case gets
            // RunAssay but not ShowOptions, while "Admin" with a capital gets Login but not
            // RunAssay.
            var operatorPermissions = new PermissionManager("operator");
            var otherPermissions = new PermissionManager("Admin");

            Assert.True(operatorPermissions.CheckPermission("RunAssay"));
            Assert.False(operatorPermissions.CheckPermission("ShowOptions"));
            Assert.True(otherPermissions.CheckPermission("Login"));
            Assert.False(otherPermissions.CheckPermission("RunAssay"));
            // A null permission name is answered with false rather than an exception.
            Assert.False(otherPermissions.CheckPermission(null));
        }
    }
}
