/*
 * Checks the registry entries written when one image extension is registered. It takes the first
 * extension from the image file filter, clears keys left by an earlier run, calls the three
 * registration helpers in the order startup uses, then reads back each key's default value. The
 * expected commands are built here, so the test pins the exact quoting and the -J switch that the
 * helpers must write.
 */
using Microsoft.Win32;
using System.IO;
using ViewImageKing360;
using Xunit;

namespace ViewImageKing360.Tests
{
    public class FirstRunRegistrationTests
    {
        [Fact]
        public void FirstRunWritesTheShellCommandsForAnExtension()
        {
            // As App.OnStartup registers each extension of the image filter.
            string ext = AssemblyInfoHelpBase.ImageFileFilter.Split(';')[0].Trim('*');
            string exePath = typeof(AssemblyInfoHelpBase).Assembly.Location;
            string openCommand = $"\"{exePath}\" -J \"%1\"";
            // Mono keeps the registry in files, so an earlier run's entries are removed first.
            Registry.ClassesRoot.DeleteSubKeyTree($@"SystemFileAssociations\{ext}", false);
            // The false argument makes each delete do nothing when the key is absent, so a clean
            // registry does not fail the test.
            Registry.ClassesRoot.DeleteSubKeyTree($"ViewImageKing360{ext}", false);
            Registry.ClassesRoot.DeleteSubKeyTree(ext, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\ViewImageKing360", false);
            ViewImageMenuHelpBase.AddContextMenu(ext, AssemblyInfoHelpBase.BaseDirectory, "全方位看图王打开", "app.ico", "-J", "ViewImageKing360_0", AssemblyInfoHelpBase.AppExeName);
            ViewImageMenuHelpBase.CreateOpenContextMenu($"ViewImageKing360{ext}", openCommand);
            ViewImageMenuHelpBase.SetImageDefault(ext, "ViewImageKing360", AssemblyInfoHelpBase.BaseDirectory);

            // The context-menu command is built from BaseDirectory and a fixed exe name, while
            // openCommand uses the assembly location. Both wrap the path and %1 in quotes, so a
            // path with spaces stays one argument.
            string contextCommand = $"\"{AssemblyInfoHelpBase.BaseDirectory}\\ViewImageKing360.exe\" -J \"%1\"";
            Assert.Equal(contextCommand, Default(Registry.ClassesRoot, $@"SystemFileAssociations\{ext}\shell\ViewImageKing360_0\command"));
            Assert.Equal("全方位看图王打开", Default(Registry.ClassesRoot, $@"SystemFileAssociations\{ext}\shell\ViewImageKing360_0"));
            Assert.Equal(openCommand, Default(Registry.ClassesRoot, $@"ViewImageKing360{ext}\shell\ViewImageKing360\command"));
            Assert.Equal("ViewImageKing360", Default(Registry.ClassesRoot, ext));
            Assert.Equal(openCommand, Default(Registry.CurrentUser, @"Software\Classes\ViewImageKing360\shell\open\command"));
            Assert.Equal(Path.Combine(AssemblyInfoHelpBase.BaseDirectory, "app.ico"), Default(Registry.CurrentUser, @"Software\Classes\ViewImageKing360\DefaultIcon"));
        }

        /// <summary>
        /// Reads a key's unnamed default value. It returns null when the key is missing or the
        /// value is not a string, so a missing entry fails the Assert.Equal instead of throwing.
        /// </summary>
        private static string Default(RegistryKey root, string path)
        {
            using (var key = root.OpenSubKey(path))
            {
                return key?.GetValue(string.Empty) as string;
            }
        }
    }
}
