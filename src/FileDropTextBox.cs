/*
 * A Windows Forms text box that accepts files dragged from the shell and puts the path of the
 * first dropped file into its Text. DragEnter chooses the copy cursor only for file-drop data.
 */
using System.Windows.Forms;

namespace Buffers
{
    internal class FileDropTextBox : TextBox
    {
        public FileDropTextBox()
        {
            // If hooking up drag-and-drop throws, the finally block disposes the control before
            // the exception propagates.
            bool initialized = false;
            try
            {
                this.AllowDrop = true;
                this.DragDrop += FileDropTextBox_DragDrop;
                this.DragEnter += FileDropTextBox_DragEnter;
                initialized = true;
            }
            finally
            {
                if ( !initialized )
                {
                    this.Dispose( true );
                }
            }
        }

        /// <summary>
        ///   ドロップを受け入れる
        /// </summary>
        private void FileDropTextBox_DragDrop( object sender, DragEventArgs e )
        {
            if ( e.Data.GetDataPresent( DataFormats.FileDrop ) )
            {
                string[] filePathes = ( string[] )e.Data.GetData( DataFormats.FileDrop );

                // Only the first path is kept; any other dropped files are ignored.
                this.Text = filePathes[ 0 ];
            }
        }

        /// <summary>
        ///   ファイルドラッグ中のカーソルの変更
        /// </summary>
        private void FileDropTextBox_DragEnter( object sender, DragEventArgs e )
        {
            if ( e.Data.GetDataPresent( DataFormats.FileDrop ) )
            {
                // The Copy effect is what makes the DragDrop event fire.
                e.Effect = DragDropEffects.Copy;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }
    }

}
