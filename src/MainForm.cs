using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace LuciaWindowsApplication
{
    /// <summary>
    /// Shows the stored results in a grid with the log under it, and clears them with a round
    /// button.
    /// </summary>
    public class MainForm : Form
    {
        readonly DataParser dataParser = new DataParser();
        internal readonly DataGridView measurementsGrid = new DataGridView();
        internal readonly ListBox logList = new ListBox();
        internal readonly CircularButton clearButton = new CircularButton();

        public MainForm(string sqlFilePath)
        {
            Text = "LuciaWindowsApplication";
            ClientSize = new Size(900, 600);

            measurementsGrid.Dock = DockStyle.Fill;
            measurementsGrid.ReadOnly = true;
            measurementsGrid.AllowUserToAddRows = false;

            Panel buttonPanel = new Panel { Dock = DockStyle.Top, Height = 90 };
            clearButton.Text = "Clear";
            clearButton.Bounds = new Rectangle(5, 5, 80, 80);
            clearButton.Click += (sender, e) =>
            {
                dataParser.ClearRecords();
                FillGrid();
            };
            buttonPanel.Controls.Add(clearButton);

            logList.Dock = DockStyle.Bottom;
            logList.Height = 150;

            // Docked controls are laid out from the last added, so the grid takes what is left.
            Controls.Add(measurementsGrid);
            Controls.Add(buttonPanel);
            Controls.Add(logList);

            dataParser.Log += (sender, e) => logList.Items.Add(e.Type + ": " + e.Message);
            dataParser.ConnectDB(sqlFilePath);
            dataParser.CreateTables();
            FillGrid();
        }

        void FillGrid()
        {
            // When the query fails the grid stays empty; the error is already in the log.
            DataSet dataSet;
            measurementsGrid.DataSource = dataParser.QueryMeasurements(out dataSet) ? dataSet.Tables[0] : null;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            dataParser.DisconnectDB();
            base.OnFormClosed(e);
        }
    }
}
