namespace Sony.Utilities.VPM.ExecutionProxy
{
  using System;
  using Sony.Utilities.VPM.SPMCommon;

  static class Program
  {
    [STAThread]
    static void Main(string [] args)
    {
      bool bsync = false;
      string str_path_to_binary = string.Empty;

      foreach (string arg in args)
      {
        // Case-insensitive, so "/syn" also works. The first other argument is the path, and later
        // ones are ignored.
        if (string.Compare(arg, "/Syn", true) == 0)
        {
          bsync = true;
        }
        else if (string.IsNullOrEmpty(str_path_to_binary))
        {
          str_path_to_binary = arg;
        }
      }

      if (!string.IsNullOrEmpty(str_path_to_binary))
      {
        // Only a backslash splits folder from file, so "C:\Tools\app.exe" gives "C:\Tools"; a
        // forward-slash path or bare file name falls back to the current directory.
        int separator_index = str_path_to_binary.LastIndexOf('\\');
        string working_directory = separator_index >= 0
          ? str_path_to_binary.Substring(0, separator_index)
          : Environment.CurrentDirectory;
        LaunchInDiffSess.CreateProcessAsActiveUserImpersonated(str_path_to_binary, string.Empty, working_directory, bsync);
      }
    }
  }
}
