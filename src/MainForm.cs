/*
 * Lists the attached USB drives so the user can pick the one whose hardware serial number a
 * license will be locked to, then copy that serial or a fuller report to the clipboard. The form
 * owns one UsbIdController, and showDrives asks it to re-read the drives on load and on Refresh.
 * Rows are added to the list view in the same order as the controller's drive list, so a selected
 * row index maps straight back through driveAt. Each copy handler fetches the selected drive,
 * checks it, copies text and reports the outcome in the status bar.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Dorneria.StablUsbId
{
	/// <summary>Shows the current user how to find the serial number of the drive to book into their license.</summary>
	public class MainForm : Form
	{
		/// <summary>
		/// Holds the drive list from the last successful refresh; the list view rows must stay in
		/// step with it.
		/// </summary>
		private readonly UsbIdController usbIdController = new UsbIdController();

		public MainForm()
		{
			this.InitializeComponent();
			this.Icon = this.loadApplicationIcon();
		}

		private void mainFormLoaded(object sender, EventArgs e)
		{
			this.showDrives();
		}

		private void refreshButtonClicked(object sender, EventArgs e)
		{
			this.showDrives();
		}

		private void copySerialButtonClicked(object sender, EventArgs e)
		{
			// Null when no row is selected or the row index is outside the controller's list.
			UsbDriveInfo selectedDrive = this.selectedDriveInfo();
			if (selectedDrive == null)
			{
				this.warnThatNothingIsSelected();
				return;
			}

			// The list shows an unusable serial as "-", so it is not copied for sending either.
			if (!selectedDrive.hasUsableSerialNumber)
			{
				this.statusLabel.Text = "This drive has no serial number of its own, so nothing was copied.";
				return;
			}

			// On failure copyToClipboard has already shown its own message, so the status bar is
			// left unchanged.
			if (!this.copyToClipboard(selectedDrive.serialNumber))
			{
				return;
			}

			this.statusLabel.Text = "Serial number " + selectedDrive.serialNumber + " copied to the clipboard.";
		}

		private void copyReportButtonClicked(object sender, EventArgs e)
		{
			UsbDriveInfo selectedDrive = this.selectedDriveInfo();
			if (selectedDrive == null)
			{
				this.warnThatNothingIsSelected();
				return;
			}

			if (!this.copyToClipboard(this.usbIdController.reportForEmail(selectedDrive)))
			{
				return;
			}

			this.statusLabel.Text = "Details copied to the clipboard. Paste them into your email to Dorneria, LLC.";
		}

		private void closeButtonClicked(object sender, EventArgs e)
		{
			this.Close();
		}

		/// <summary>Re-reads the attached USB drives and fills in the list.</summary>
		private void showDrives()
		{
			// The previous cursor is restored in the finally block, even when reading the drives
			// throws.
			Cursor previousCursor = this.Cursor;
			this.Cursor = Cursors.WaitCursor;

			try
			{
				// Called before the list is cleared: if reading throws, the old rows stay and
				// still match the controller, which keeps its previous list.
				List<UsbDriveInfo> drivesFound = this.usbIdController.refreshDrives();

				this.drivesListView.BeginUpdate();
				this.drivesListView.Items.Clear();

				foreach (UsbDriveInfo driveInfo in drivesFound)
				{
					ListViewItem driveItem = new ListViewItem(driveInfo.driveLetters);
					driveItem.SubItems.Add(driveInfo.volumeLabel);
					driveItem.SubItems.Add(driveInfo.model);
					driveItem.SubItems.Add(driveInfo.formattedSize);
					// A "-" here matches copySerialButtonClicked, which refuses to copy an
					// unusable serial.
					driveItem.SubItems.Add(driveInfo.hasUsableSerialNumber ? driveInfo.serialNumber : "-");
					driveItem.SubItems.Add(driveInfo.statusText);
					driveItem.ToolTipText = driveInfo.pnpDeviceId;

					if (!driveInfo.hasUsableSerialNumber)
					{
						driveItem.ForeColor = Color.FromArgb(154, 74, 28);
					}

					this.drivesListView.Items.Add(driveItem);
				}

				this.drivesListView.EndUpdate();
				this.drivesListView.ShowItemToolTips = true;

				// Runs after EndUpdate, once every row exists at the same index as its drive in
				// drivesFound.
				this.selectFirstUsableDrive(drivesFound);
				this.statusLabel.Text = this.usbIdController.summaryForStatusBar();
			}
			catch (Exception problem)
			{
				this.statusLabel.Text = "The list of USB drives could not be read.";
				MessageBox.Show(this,
					"The list of USB drives could not be read from Windows." + Environment.NewLine + Environment.NewLine + problem.Message + Environment.NewLine + Environment.NewLine + "Send this message to Dorneria, LLC and a license dongle will be supplied instead.",
					"STABL USB ID", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
			finally
			{
				this.Cursor = previousCursor;
			}
		}

		/// <summary>Highlights the first drive that can actually carry a license.</summary>
		private void selectFirstUsableDrive(List<UsbDriveInfo> drivesFound)
		{
			// Example: with drives [unusable, usable], row 1 is selected and focused. With none
			// usable, only row 0 is selected. With an empty list, nothing is selected.
			for (int driveIndex = 0; driveIndex < drivesFound.Count; driveIndex++)
			{
				if (drivesFound[driveIndex].hasUsableSerialNumber)
				{
					this.drivesListView.Items[driveIndex].Selected = true;
					this.drivesListView.Items[driveIndex].Focused = true;
					return;
				}
			}

			if (this.drivesListView.Items.Count > 0)
			{
				this.drivesListView.Items[0].Selected = true;
			}
		}

		private UsbDriveInfo selectedDriveInfo()
		{
			// MultiSelect is off, so at most one index is selected and index 0 is the selection.
			if (this.drivesListView.SelectedIndices.Count == 0)
			{
				return null;
			}

			return this.usbIdController.driveAt(this.drivesListView.SelectedIndices[0]);
		}

		private void warnThatNothingIsSelected()
		{
			this.statusLabel.Text = "Select a drive in the list first.";
		}

		/// <summary>False when the clipboard refused the text, so the caller does not report it as copied.</summary>
		private bool copyToClipboard(string textToCopy)
		{
			try
			{
				Clipboard.SetText(textToCopy);
				return true;
			}
			catch (Exception problem)
			{
				MessageBox.Show(this,
					"The clipboard is in use by another program, so the text could not be copied." + Environment.NewLine + Environment.NewLine + problem.Message,
					"STABL USB ID", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				// Lets the caller skip its "copied" status text.
				return false;
			}
		}

		private Icon loadApplicationIcon()
		{
			try
			{
				// Uses the icon embedded in the running executable; on failure the form is given
				// null as its icon.
				return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
			}
			catch (Exception)
			{
				return null;
			}
		}

		protected override void Dispose(bool disposing)
		{
			// Only an explicit dispose releases the component container; finalization skips the
			// managed objects.
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}

			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.introductionLabel = new Label();
			this.drivesListView = new ListView();
			this.driveColumn = new ColumnHeader();
			this.labelColumn = new ColumnHeader();
			this.modelColumn = new ColumnHeader();
			this.sizeColumn = new ColumnHeader();
			this.serialColumn = new ColumnHeader();
			this.statusColumn = new ColumnHeader();
			this.buttonPanel = new Panel();
			this.refreshButton = new Button();
			this.copySerialButton = new Button();
			this.copyReportButton = new Button();
			this.closeButton = new Button();
			this.statusStrip = new StatusStrip();
			this.statusLabel = new ToolStripStatusLabel();
			this.buttonPanel.SuspendLayout();
			this.statusStrip.SuspendLayout();
			this.SuspendLayout();

			// 
			// introductionLabel
			// 
			this.introductionLabel.AutoSize = false;
			this.introductionLabel.Dock = DockStyle.Top;
			this.introductionLabel.Location = new Point(12, 12);
			this.introductionLabel.Name = "introductionLabel";
			this.introductionLabel.Padding = new Padding(0, 0, 0, 10);
			this.introductionLabel.Size = new Size(736, 52);
			this.introductionLabel.TabIndex = 0;
			this.introductionLabel.Text = "A STABL WV license is locked to the hardware serial number of one USB drive. Plug in the drive you want to use, select it below, and send the serial number to Dorneria, LLC. A drive shown as unusable has no serial number of its own; choose another drive, or ask Dorneria to supply one.";

			// 
			// drivesListView
			// 
			this.drivesListView.Columns.AddRange(new ColumnHeader[] {
				this.driveColumn,
				this.labelColumn,
				this.modelColumn,
				this.sizeColumn,
				this.serialColumn,
				this.statusColumn});
			this.drivesListView.Dock = DockStyle.Fill;
			this.drivesListView.FullRowSelect = true;
			this.drivesListView.GridLines = false;
			this.drivesListView.HideSelection = false;
			this.drivesListView.Location = new Point(12, 64);
			this.drivesListView.MultiSelect = false;
			this.drivesListView.Name = "drivesListView";
			this.drivesListView.Size = new Size(736, 220);
			this.drivesListView.TabIndex = 1;
			this.drivesListView.UseCompatibleStateImageBehavior = false;
			this.drivesListView.View = View.Details;

			// 
			// driveColumn
			// 
			this.driveColumn.Text = "Drive";
			this.driveColumn.Width = 80;

			// 
			// labelColumn
			// 
			this.labelColumn.Text = "Label";
			this.labelColumn.Width = 100;

			// 
			// modelColumn
			// 
			this.modelColumn.Text = "Model";
			this.modelColumn.Width = 190;

			// 
			// sizeColumn
			// 
			this.sizeColumn.Text = "Size";
			this.sizeColumn.TextAlign = HorizontalAlignment.Right;
			this.sizeColumn.Width = 75;

			// 
			// serialColumn
			// 
			this.serialColumn.Text = "Serial number";
			this.serialColumn.Width = 140;

			// 
			// statusColumn
			// 
			this.statusColumn.Text = "Status";
			this.statusColumn.Width = 260;

			// 
			// buttonPanel
			// 
			this.buttonPanel.Controls.Add(this.closeButton);
			this.buttonPanel.Controls.Add(this.copyReportButton);
			this.buttonPanel.Controls.Add(this.copySerialButton);
			this.buttonPanel.Controls.Add(this.refreshButton);
			this.buttonPanel.Dock = DockStyle.Bottom;
			this.buttonPanel.Location = new Point(12, 284);
			this.buttonPanel.Name = "buttonPanel";
			this.buttonPanel.Padding = new Padding(0, 10, 0, 0);
			this.buttonPanel.Size = new Size(736, 44);
			this.buttonPanel.TabIndex = 2;

			// 
			// refreshButton
			// 
			this.refreshButton.Location = new Point(0, 10);
			this.refreshButton.Name = "refreshButton";
			this.refreshButton.Size = new Size(90, 27);
			this.refreshButton.TabIndex = 0;
			this.refreshButton.Text = "Refresh";
			this.refreshButton.UseVisualStyleBackColor = true;
			this.refreshButton.Click += new EventHandler(this.refreshButtonClicked);

			// 
			// copySerialButton
			// 
			this.copySerialButton.Location = new Point(98, 10);
			this.copySerialButton.Name = "copySerialButton";
			this.copySerialButton.Size = new Size(140, 27);
			this.copySerialButton.TabIndex = 1;
			this.copySerialButton.Text = "Copy serial number";
			this.copySerialButton.UseVisualStyleBackColor = true;
			this.copySerialButton.Click += new EventHandler(this.copySerialButtonClicked);

			// 
			// copyReportButton
			// 
			this.copyReportButton.Location = new Point(246, 10);
			this.copyReportButton.Name = "copyReportButton";
			this.copyReportButton.Size = new Size(170, 27);
			this.copyReportButton.TabIndex = 2;
			this.copyReportButton.Text = "Copy details for email";
			this.copyReportButton.UseVisualStyleBackColor = true;
			this.copyReportButton.Click += new EventHandler(this.copyReportButtonClicked);

			// 
			// closeButton
			// 
			this.closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.closeButton.DialogResult = DialogResult.Cancel;
			this.closeButton.Location = new Point(646, 10);
			this.closeButton.Name = "closeButton";
			this.closeButton.Size = new Size(90, 27);
			this.closeButton.TabIndex = 3;
			this.closeButton.Text = "Close";
			this.closeButton.UseVisualStyleBackColor = true;
			this.closeButton.Click += new EventHandler(this.closeButtonClicked);

			// 
			// statusStrip
			// 
			this.statusStrip.Items.AddRange(new ToolStripItem[] {
				this.statusLabel});
			this.statusStrip.Location = new Point(0, 350);
			this.statusStrip.Name = "statusStrip";
			this.statusStrip.Size = new Size(760, 22);
			this.statusStrip.TabIndex = 3;

			// 
			// statusLabel
			// 
			this.statusLabel.Name = "statusLabel";
			this.statusLabel.Text = "";

			// 
			// MainForm
			// 
			this.AcceptButton = this.refreshButton;
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.CancelButton = this.closeButton;
			this.ClientSize = new Size(760, 372);
			this.Controls.Add(this.drivesListView);
			this.Controls.Add(this.buttonPanel);
			this.Controls.Add(this.introductionLabel);
			this.Controls.Add(this.statusStrip);
			this.MinimumSize = new Size(640, 360);
			this.Name = "MainForm";
			this.Padding = new Padding(12, 12, 12, 0);
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "STABL USB ID";
			this.Load += new EventHandler(this.mainFormLoaded);
			this.buttonPanel.ResumeLayout(false);
			this.statusStrip.ResumeLayout(false);
			this.statusStrip.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private IContainer components;
		private Label introductionLabel;
		private ListView drivesListView;
		private ColumnHeader driveColumn;
		private ColumnHeader labelColumn;
		private ColumnHeader modelColumn;
		private ColumnHeader sizeColumn;
		private ColumnHeader serialColumn;
		private ColumnHeader statusColumn;
		private Panel buttonPanel;
		private Button refreshButton;
		private Button copySerialButton;
		private Button copyReportButton;
		private Button closeButton;
		private StatusStrip statusStrip;
		private ToolStripStatusLabel statusLabel;
	}
}
