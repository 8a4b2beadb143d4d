/*
 * Lets the user pick a folder through the standard open-file dialog. ShowDialog relaxes the file
 * checks and fills the name box with the placeholder "Folder Selection.", so pressing Open inside
 * a folder returns a path ending in that placeholder. SelectedPath then strips it back to the
 * folder. Setting SelectedPath before ShowDialog picks the starting folder.
 */
using System;
using System.Drawing.Design;
using System.Text;

namespace PRsetup2
{
    public class FileFolderDialog : System.Windows.Forms.CommonDialog
    {
        private System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();

        public System.Windows.Forms.OpenFileDialog Dialog
        {
            get { return dialog; }
            set { dialog = value; }
        }

        public new System.Windows.Forms.DialogResult ShowDialog()
        {
            return ShowDialog(null);
        }

        public new System.Windows.Forms.DialogResult ShowDialog(System.Windows.Forms.IWin32Window owner)
        {
            // Lets the placeholder, which names no real file, be accepted, while the folder itself
            // must still exist.
            dialog.ValidateNames = false;
            dialog.CheckFileExists = false;
            dialog.CheckPathExists = true;

            try
            {
                // A preset path opens in that folder if it is a directory, otherwise in its
                // parent. An invalid path throws and is ignored, which leaves InitialDirectory
                // unchanged.
                if (dialog.FileName != null && dialog.FileName != "")
                {
                    if (System.IO.Directory.Exists(dialog.FileName))
                        dialog.InitialDirectory = dialog.FileName;
                    else
                        dialog.InitialDirectory = System.IO.Path.GetDirectoryName(dialog.FileName);
                }
            }
            catch (Exception) { }

            dialog.FileName = "Folder Selection.";
            if (owner == null)
                return dialog.ShowDialog();
            else
                return dialog.ShowDialog(owner);
        }

        public string SelectedPath
        {
            get
            {
                try
                {
                    // "C:\Data\Folder Selection." gives "C:\Data". A typed path to an existing
                    // folder or file is returned unchanged.
                    if (dialog.FileName != null &&
                        (dialog.FileName.EndsWith("Folder Selection.") ||
                        !System.IO.File.Exists(dialog.FileName)) &&
                        !System.IO.Directory.Exists(dialog.FileName))
                    {
                        return System.IO.Path.GetDirectoryName(dialog.FileName);
                    }

                    return dialog.FileName;
                }
                catch (Exception)
                {
                    return dialog.FileName;
                }
            }
            set
            {
                // Null or empty values keep the earlier name.
                if (value != null && value != "")
                {
                    dialog.FileName = value;
                }
            }
        }

        public string SelectedPaths
        {
            get
            {
                // Filled only when more than one name was chosen, which needs Multiselect set on
                // Dialog. Files that do not exist are dropped, and each kept name is followed by
                // ';'.
                if (dialog.FileNames != null && dialog.FileNames.Length > 1)
                {
                    System.Text.StringBuilder s = new System.Text.StringBuilder();

                    foreach (string filename in dialog.FileNames)
                    {
                        try
                        {
                            if (System.IO.File.Exists(filename))
                                s.Append(filename + ";");
                        }
                        catch (Exception) { }
                    }

                    return s.ToString();
                }

                return null;
            }
        }

        public override void Reset()
        {
            dialog.Reset();
        }

        /// <summary>
        /// The hidden ShowDialog methods do the work. A call through a CommonDialog reference
        /// reaches this instead, shows nothing and returns OK.
        /// </summary>
        protected override bool RunDialog(IntPtr hwndOwner) { return true; }
    }
}
