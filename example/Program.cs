/*
 * Starts a Windows Forms application whose main window is split into a left and a right tab
 * control, then registers three objects under fixed names, one of them built on a data access for
 * the model file. For each control configuration file it creates a tree view plug-in on that same
 * access. The plug-in imports the file, reports which side it belongs on, and loads a view that
 * becomes a page of that side's tab control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using TorneTec.Hbc.Data;
using torneTec.EIF.GUI.Base;
using torneTec.EIF.GUI.Definitions;
using torneTec.EIF.GUI.Definitions.Interfaces;

namespace torneTec.EIF.Example
{
    /// <summary>
    /// Does the host's part: the main window with a tab control for each position, the host objects
    /// on the sample model, and a TreeViewControl for each control configuration file.
    /// </summary>
    public static class Program
    {
        /// <summary>The control configuration files: the configuration view and the library view.</summary>
        public static readonly string[] ControlConfigurationFiles = { "Config/ConfigurationControl.xml", "Config/LibraryControl.xml" };

        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // The model file is the first command-line argument, or SampleModel.xml when none is
            // given; further arguments are ignored.
            Application.Run(CreateMainForm(args.Length > 0 ? args[0] : "SampleModel.xml"));
        }

        /// <summary>
        /// Creates the main window with the plug-in's views on the model.
        /// </summary>
        public static Form CreateMainForm(string modelFile)
        {
            Form mainForm = new Form();
            mainForm.Text = "torneTec EIF";
            mainForm.Size = new Size(900, 600);
            SplitContainer split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            mainForm.Controls.Add(split);
            // Half of the form's client width, taken after the split has been added to the form.
            split.SplitterDistance = mainForm.ClientSize.Width / 2;
            Dictionary<string, CustomTabCtrl> tabControls = new Dictionary<string, CustomTabCtrl>();
            tabControls["left"] = new CustomTabCtrl();
            tabControls["right"] = new CustomTabCtrl();
            tabControls["left"].Dock = DockStyle.Fill;
            tabControls["right"].Dock = DockStyle.Fill;
            split.Panel1.Controls.Add(tabControls["left"]);
            split.Panel2.Controls.Add(tabControls["right"]);

            // This single Access is shared by the registered GuiConfiguration and by every plug-in
            // created in the loop below.
            Access access = new Access(new Location(modelFile).GetFilePathAndName());
            Object.Register("torneTec.EIF.GuiConfiguration", new GuiConfiguration(access, mainForm));
            Object.Register("torneTec.EIF.ExtendedTreeViewHelper", new ExtendedTreeViewHelper());
            Object.Register("torneTec.EIF.ApplRoot", new ApplRoot());

            foreach (string file in ControlConfigurationFiles)
            {
                GUI.TreeViewControl.TreeViewControl plugIn = new GUI.TreeViewControl.TreeViewControl(access);
                ((IFConfigurationImporter)plugIn).ImportConfig(new List<Location> { new Location(file) });
                // GetPosition must return "left" or "right"; any other key makes the dictionary
                // indexer throw KeyNotFoundException.
                CustomTabCtrl tabControl = tabControls[((IFGUILibraryLoadControl)plugIn).GetPosition()];
                string viewName;
                Control view = ((IFGUILibraryLoadControl)plugIn).Load(tabControl, out viewName);
                tabControl.AddPage(view, viewName);
                // Whenever focus leaves the view, the plug-in's search buffer is cleared.
                view.Leave += (sender, e) => ((IFGUITreeViewSearch)plugIn).ClearSearchBuffer();
            }
            return mainForm;
        }
    }
}
