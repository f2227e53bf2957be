/*
 * Grants everyone read access to installed files whose names start with BelrotorConfig after
 * installation finishes. The constructor attaches the after-install handler. That handler takes
 * the target directory from the installer parameters, searches it recursively and adds an allow
 * rule to each match. Any failure is logged instead of rethrown, so it does not propagate out of
 * the handler.
 */
using Belrotor.PcPos.Core.Common;
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
namespace Belrotor.PcPos.Core {
    [RunInstaller(true)]
    public class CoreInstaller : Installer {
        private IContainer components;
        public CoreInstaller() {
            InitializeComponent();
        }
        public void CoreInstaller_AfterInstall(object sender, InstallEventArgs e) {
            try {
                var targetDir = Context.Parameters["targetdir"];
                // WorldSid is the Everyone group, and AddAccessRule keeps the file's existing
                // entries.
                var rule = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                FileSystemRights.Read, AccessControlType.Allow);
                // A missing or empty targetdir parameter, or a directory that does not exist,
                // skips the whole pass without logging.
                if (!string.IsNullOrEmpty(targetDir) && Directory.Exists(targetDir)) {
                    foreach (var file in Directory.GetFiles(targetDir, "BelrotorConfig*", SearchOption.AllDirectories)) {
                        var accessControl = File.GetAccessControl(file);
                        accessControl.AddAccessRule(rule);
                        File.SetAccessControl(file, accessControl);
                    }
                }
            } catch (Exception ex) {
                Logger.Error(ex);
            }
        }
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent() {
            this.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.CoreInstaller_AfterInstall);
        }
    }
}
