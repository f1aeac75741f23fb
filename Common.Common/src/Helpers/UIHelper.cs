/*
 * A shared WinForms utility object for common UI chores. It can make controls drag their window
 * and colour input fields on focus. It also shows standard message boxes and a small text-input
 * dialog, sets up grids and tree checkboxes, highlights text in rich text boxes, renders JSON as a
 * tree, and shows a centred loading spinner. Many methods attach event handlers, and calling them
 * again on the same control adds further handlers rather than replacing them.
 */
using Common.Common.Extensions;
using Common.Common.Generics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Common.Common.Helpers
{
    public class UIHelper : Singleton<UIHelper>
    {
        #region Drag Controls

        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;

        [DllImportAttribute("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd,
                         int Msg, int wParam, int lParam);

        [DllImportAttribute("user32.dll")]
        public static extern bool ReleaseCapture();

        /// <summary>
        /// For each control, the window moved is its topmost ancestor; a control with no parent
        /// falls back to the first control passed.
        /// </summary>
        public void DragControls(params Control[] ctrl)
        {
            foreach (var item in ctrl)
            {
                Control parent = item.Parent;
                while (parent?.Parent != null)
                {
                    parent = parent.Parent;
                }
                if (parent == null)
                {
                    parent = ctrl[0];
                }

                item.MouseMove += new MouseEventHandler((sender, e) =>
                {
                    if (e.Button == MouseButtons.Left)
                    {
                        // Releasing mouse capture and sending a caption click makes Windows treat
                        // the press as a title-bar drag, so the whole window follows the mouse.
                        ReleaseCapture();
                        SendMessage(parent.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
                    }
                });
            }
        }

        #endregion

        public bool Confirm(string msg)
        {
            var result = MessageBox.Show(msg, "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            return result == DialogResult.Yes;
        }

        public void ColoredFocus(Control ctrl, Color activeBgColor, Color passiveBgColor)
        {
            // Containers are walked recursively; only controls without children get focus
            // handlers.
            if (ctrl.HasChildren == true)
            {
                foreach (Control item in ctrl.Controls)
                {
                    ColoredFocus(item, activeBgColor, passiveBgColor);
                }
            }
            else
            {
                if (ctrl is TextBox)
                {
                    (ctrl as TextBox).Enter += new EventHandler((sender, e) =>
                    {
                        (sender as TextBox).BackColor = activeBgColor;
                    });

                    (ctrl as TextBox).Leave += new EventHandler((sender, e) =>
                    {
                        (sender as TextBox).BackColor = passiveBgColor;
                    });
                }

                if (ctrl is ComboBox)
                {
                    (ctrl as ComboBox).Enter += new EventHandler((sender, e) =>
                    {
                        (sender as ComboBox).BackColor = activeBgColor;
                    });

                    (ctrl as ComboBox).Leave += new EventHandler((sender, e) =>
                    {
                        (sender as ComboBox).BackColor = passiveBgColor;
                    });
                }

                if (ctrl is NumericUpDown)
                {
                    (ctrl as NumericUpDown).Enter += new EventHandler((sender, e) =>
                    {
                        (sender as NumericUpDown).BackColor = activeBgColor;
                    });

                    (ctrl as NumericUpDown).Leave += new EventHandler((sender, e) =>
                    {
                        (sender as NumericUpDown).BackColor = passiveBgColor;
                    });
                }
            }
        }

        public DialogResult ConfirmYesNoCancel(string msg)
        {
            return MessageBox.Show(msg, "Confirm", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        }

        public void ShowError(string caption, string msg)
        {
            MessageBox.Show(msg, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public void ShowWarning(string caption, string msg)
        {
            MessageBox.Show(msg, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public void ShowInformation(string caption, string msg)
        {
            MessageBox.Show(msg, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public void InitGrids(bool autoWith, params DataGridView[] grids)
        {
            if (grids != null)
            {
                foreach (var g in grids)
                {
                    // `DoubleBuffered` is not public on `DataGridView`, so it is set through
                    // reflection to cut flicker while drawing.
                    typeof(DataGridView).InvokeMember("DoubleBuffered",
                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.SetProperty,
                    null,
                    g,
                    new object[] { true });

                    g.SelectionMode = DataGridViewSelectionMode.CellSelect;
                    g.ReadOnly = true;
                    g.AllowUserToAddRows = false;
                    // Handling `DataError` with `ThrowException` false stops the grid from showing
                    // its default error dialog for bad cell values.
                    g.DataError += new DataGridViewDataErrorEventHandler((sender, e) =>
                    {
                        e.ThrowException = false;
                        e.Cancel = false;
                    });

                    // This is a one-time resize based on the current contents: all cells when
                    // `autoWith` is true, otherwise only the header text.
                    if (autoWith)
                    {
                        g.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
                    }
                    else
                    {
                        g.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.ColumnHeader);
                    }
                }
            }
        }

        public void FrozenGrids(params DataGridView[] grids)
        {
            if (grids != null)
            {
                foreach (var g in grids)
                {
                    // Only the first column is frozen, so it stays visible during horizontal
                    // scrolling; every other column is unfrozen.
                    for (int i = 0; i < g.Columns.Count; i++)
                    {
                        if (i == 0)
                        {
                            g.Columns[i].Frozen = true;
                        }
                        else
                        {
                            g.Columns[i].Frozen = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets every descendant of `node` to the given state, but leaves `node` itself unchanged.
        /// </summary>
        public void CheckTreeViewNode(TreeNode node, bool isChecked)
        {
            foreach (TreeNode item in node.Nodes)
            {
                item.Checked = isChecked;
                if (item.Nodes.Count > 0)
                {
                    this.CheckTreeViewNode(item, isChecked);
                }
            }
        }

        public void CopyToClipboard(RichTextBox rtb)
        {
            rtb.SelectAll();
            rtb.Copy();
            // The whole text goes to the clipboard, and any earlier selection is lost.
            rtb.DeselectAll();
        }

        /// <summary>
        /// Shows a modal 300x70 prompt: a 290-wide text box at (5,5), OK at x=220 and Cancel at
        /// x=140, both at y=39. Enter and Esc act as OK and Cancel.
        /// </summary>
        public DialogResult ShowInput(ref string input, string caption, bool usePasswordChar = false, int txtMaxLength = 99999)
        {
            System.Drawing.Size size = new System.Drawing.Size(300, 70);
            using Form inputBox = new Form()
            {
                Font = new Font("Consolas", 10, FontStyle.Regular),
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedToolWindow,
                Text = caption,
                ClientSize = size
            };

            TextBox textBox = new TextBox();
            textBox.Size = new Size(size.Width - 10, 23);
            textBox.Location = new System.Drawing.Point(5, 5);
            textBox.MaxLength = txtMaxLength;
            textBox.Text = input;
            if (usePasswordChar)
            {
                textBox.PasswordChar = '*';
            }

            inputBox.Controls.Add(textBox);

            Button okButton = new Button();
            okButton.DialogResult = DialogResult.OK;
            okButton.Name = "okButton";
            okButton.Size = new Size(75, 23);
            okButton.Text = "&OK";
            okButton.Location = new System.Drawing.Point(size.Width - 80, 39);

            inputBox.Controls.Add(okButton);

            Button cancelButton = new Button();
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new Size(75, 23);
            cancelButton.Text = "&Cancel";
            cancelButton.Location = new System.Drawing.Point(size.Width - 80 - 80, 39);

            inputBox.Controls.Add(cancelButton);

            inputBox.AcceptButton = okButton;
            inputBox.CancelButton = cancelButton;

            var result = inputBox.ShowDialog();
            // `input` is overwritten with the trimmed text even when the user cancels, so callers
            // must check the returned `DialogResult`.
            input = textBox.Text.Trim();

            return result;
        }

        public void RtbColored(RichTextBox rtb, string keyword)
        {
            if (keyword.IsNullOrEmpty())
            {
                return;
            }

            int s_start = rtb.TextLength;
            // Matching ignores case here and in `Find`, since `RichTextBoxFinds.None` does not set
            // MatchCase. A keyword that is absent gives -1, so the loop never runs.
            int index = 0, lastIndex = rtb.Text.ToUpper().LastIndexOf(keyword.ToUpper());
            while (index <= lastIndex)
            {
                rtb.Find(keyword, index, s_start, RichTextBoxFinds.None);
                rtb.SelectionBackColor = Color.Yellow;
                // Moves to one past the start of the current match. For "abcab" and "ab": matches
                // at 0 then 3, index becomes 1 then 4, and 4 > 3 ends the loop.
                index = rtb.Text.ToUpper().IndexOf(keyword.ToUpper(), index) + 1;
            }
            // Scrolls to the last highlighted match, because `Find` left it selected.
            rtb.ScrollToCaret();
        }

        public void JsonToTreeView(TreeView tv, string json)
        {
            try
            {
                using (var sr = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(json))))
                using (JsonTextReader reader = new JsonTextReader(sr))
                {
                    // Any parse error is caught below and shown in a message box instead of being
                    // thrown.
                    JToken token = JToken.Load(reader);
                    this.ShowTreeFromJToken(tv, token, "Root");
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }
        }

        private void ShowTreeFromJToken(TreeView tv, JToken jtoken, string rootText)
        {
            // Redraw is paused while nodes are added, and `finally` resumes it even if building
            // the tree fails.
            tv.BeginUpdate();
            try
            {
                tv.Nodes.Clear();
                // The tree is cleared first, so it shows only the latest JSON under a single node
                // labelled "Root".
                TreeNode rootNode = tv.Nodes[tv.Nodes.Add(new TreeNode(rootText))];
                rootNode.Tag = jtoken;
                this.AddNode(jtoken, rootNode);
            }
            finally
            {
                tv.EndUpdate();
            }
        }

        /// <summary>
        /// Builds the tree recursively. Values become leaf nodes showing their text, object members
        /// become nodes named after the property, and array items become nodes named by index. For
        /// {"a":[1,2]} the tree is Root &gt; a &gt; 0 &gt; 1 and a &gt; 1 &gt; 2. Each node's `Tag`
        /// keeps the matching token.
        /// </summary>
        private void AddNode(JToken token, TreeNode node)
        {
            if (token == null)
            {
                return;
            }

            if (token is JValue value)
            {
                var childNode = node.Nodes[node.Nodes.Add(new TreeNode(value.ToString()))];
                childNode.Tag = value;
            }
            else if (token is JObject jObject)
            {
                foreach (var property in jObject.Properties())
                {
                    TreeNode childNode = node.Nodes[node.Nodes.Add(new TreeNode(property.Name))];
                    childNode.Tag = property;
                    this.AddNode(property.Value, childNode);
                }
            }
            else if (token is JArray array)
            {
                for (int i = 0; i < array.Count; i++)
                {
                    TreeNode childNode = node.Nodes[node.Nodes.Add(new TreeNode(i.ToString()))];
                    childNode.Tag = array[i];
                    this.AddNode(array[i], childNode);
                }
            }
        }

        /// <summary>
        /// Returns (true, indented JSON) on success, or (false, parse error message) when the text
        /// is not valid JSON.
        /// </summary>
        public Tuple<bool, string> GetBeauityJson(string json)
        {
            string finalJson;
            try
            {
                JToken parsedJson = JToken.Parse(json);
                finalJson = parsedJson.ToString(Formatting.Indented);

                return new Tuple<bool, string>(true, finalJson);
            }
            catch (Exception ex)
            {
                return new Tuple<bool, string>(false, ex.Message);
            }
        }

        public void RtbDetectUrl(RichTextBox rtb)
        {
            rtb.DetectUrls = true;
            rtb.LinkClicked += new LinkClickedEventHandler((sender, e) =>
            {
                // The clicked link text is passed to `SystemHelper.Instance.Run`.
                SystemHelper.Instance.Run(e.LinkText);
            });
        }

        /// <summary>
        /// Adds or removes a centred spinner named "pbLoading". Changes to the controls are queued
        /// to the UI thread with `BeginInvoke`, which needs the control's handle to exist. Any
        /// exception makes the method return null.
        /// </summary>
        public PictureBox ShowLoading(System.Windows.Forms.Control ctrl, bool isRemove = false)
        {
            string name;
            PictureBox pbLoading;

            try
            {
                name = "pbLoading";

                if (isRemove)
                {
                    ctrl.BeginInvoke(new Action(() =>
                    {
                        foreach (Control item in ctrl.Controls)
                        {
                            if (item.Name == name)
                            {
                                ctrl.Controls.Remove(item);
                                (item as PictureBox)?.Image?.Dispose();
                                item.Dispose();
                                // Stopping after the removal is needed, since changing
                                // `ctrl.Controls` while iterating it would break the enumeration.
                                break;
                            }
                        }
                    }));

                    return null;
                }

                System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
                // The circular region clips the 100x100 picture box to a circle, so its corners
                // are not drawn.
                path.AddEllipse(0, 0, 99, 99);
                System.Drawing.Region r = new System.Drawing.Region(path);
                pbLoading = new PictureBox
                {
                    Image = global::Common.Common.Properties.Resources.loading,
                    Width = 100,
                    Height = 100,
                    SizeMode = PictureBoxSizeMode.StretchImage,
                    BackColor = System.Drawing.Color.Transparent,
                    Location = new System.Drawing.Point(0, 0),
                    Region = r,
                    Name = name
                };

                bool isExists = false;
                // This check runs on the calling thread, before any queued add has taken place.
                foreach (Control item in ctrl.Controls)
                {
                    if (item.Name == name)
                    {
                        isExists = true;
                        break;
                    }
                }
                if (!isExists)
                {
                    ctrl.BeginInvoke(new Action(() =>
                    {
                        // Another call may have added its spinner since the check above.
                        if (ctrl.Controls.ContainsKey(name))
                            return;
                        ctrl.Controls.Add(pbLoading);
                        pbLoading.BringToFront();

                        // Centres the spinner. For a 500x300 control it is placed at Left 200 and
                        // Top 100.
                        pbLoading.Left = (ctrl.Width - pbLoading.Width) / 2;
                        pbLoading.Top = (ctrl.Height - pbLoading.Height) / 2;
                    }));
                }

                // The new picture box is returned even when a spinner already existed; in that
                // case the new one is never added to `ctrl`.
                return pbLoading;
            }
            catch
            {
                return null;
            }
        }
    }
}
