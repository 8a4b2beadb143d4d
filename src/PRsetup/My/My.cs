using Microsoft.VisualBasic.ApplicationServices;

namespace PRsetup.My
{
    /// <summary>
    /// The parts of VB's My namespace that this part uses: the application's information
    /// (MyProject.Application.Info.AssemblyName) and the default instance of its forms.
    /// </summary>
    internal static class MyProject
    {
        public static readonly ApplicationBase Application = new ApplicationBase();

        internal static class Forms
        {
            private static FPassword _FPassword;

            /// <summary>
            /// The default instance: made on first use and again once it has been disposed.
            /// </summary>
            public static FPassword FPassword
            {
                get
                {
                    if (_FPassword == null || _FPassword.IsDisposed) _FPassword = new FPassword();
                    return _FPassword;
                }
            }
        }
    }
}
