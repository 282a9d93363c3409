// Stand-in for the Inno Setup installer that the updater runs: it installs nothing, writes the
// arguments it was given into installer-arguments.txt in the /DIR= folder and exits with code 0.
// Its file version (99.0.0, in Installer.csproj) is above the program's, so it counts as an update.
var directory = args.First(argument => argument.StartsWith("/DIR=", StringComparison.OrdinalIgnoreCase)).Substring(5);
File.WriteAllLines(Path.Combine(directory, "installer-arguments.txt"), args);
