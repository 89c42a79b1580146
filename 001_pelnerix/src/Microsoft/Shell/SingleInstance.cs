// PLACEHOLDER (lead): replaced by the screens helper.
using System;
using System.Windows;
namespace Microsoft.Shell
{
    public enum WM { }
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        public static bool InitializeAsFirstInstance(string uniqueName) => throw new NotImplementedException();
        public static void Cleanup() { }
    }
}
