namespace MyNORREVANSERVICE.Helpers
{
    /// <summary>
    /// Starts a program in the active user's session from the service or its installer.
    /// </summary>
    public static class CreateProcessAsUserWrapper
    {
        public static bool LaunchChildProcess(string childProcName)
        {
            using (var process = new UserProcess())
            {
                return process.StartProcessAndBypassUAC(null, childProcName, out _);
            }
        }
    }
}
