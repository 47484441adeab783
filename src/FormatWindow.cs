using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

// The window that lets the user choose which catalog formats open with this app.
namespace Zalvavia.ViewerStub
{
    internal sealed class FormatWindow : Form
    {
        private readonly List<CatalogFormat> _formats;
        private readonly HashSet<string> _registered;
        private readonly CheckedListBox _list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };

        public FormatWindow()
        {
            Text = "Zalvavia 3D Viewer - File formats";
            ClientSize = new Size(420, 460);
            StartPosition = FormStartPosition.CenterScreen;

            _formats = FormatCatalog.Load().formats;
            _registered = Associations.RegisteredExtensions();
            // A format is shown ticked when one of its extensions is registered.
            foreach (CatalogFormat f in _formats)
                _list.Items.Add(f.name + " (" + string.Join(", ", f.extensions.Select(e => "." + e)) + ")",
                    f.extensions.Any(_registered.Contains));

            Button save = new Button { Text = "Save" };
            Button cancel = new Button { Text = "Cancel" };
            save.Click += delegate { Save(); };
            cancel.Click += delegate { Close(); };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(save);
            Controls.Add(_list);
            Controls.Add(buttons);
            AcceptButton = save;
            CancelButton = cancel;
        }

        /// <summary>
        /// Registers the ticked formats and unregisters the registered extensions of the unticked
        /// ones, then records the ticked extensions as "AssociatedExtensions" and tells the shell.
        /// </summary>
        public void Save()
        {
            var ticked = new List<CatalogFormat>();
            for (int i = 0; i < _formats.Count; i++)
            {
                if (_list.GetItemChecked(i)) ticked.Add(_formats[i]);
                else foreach (string e in _formats[i].extensions.Where(_registered.Contains)) Associations.UnregisterExtension(e);
            }
            foreach (CatalogFormat f in ticked) Associations.RegisterFormat(f);
            Config.SetList("AssociatedExtensions", ticked.SelectMany(f => f.extensions));
            Associations.NotifyShell();
            Close();
        }
    }
}
