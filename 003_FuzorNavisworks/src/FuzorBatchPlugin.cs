using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Navisworks.Api.Plugins;
using Fuzor_Civil3D;

namespace Fuzor_Navisworks
{
    [Plugin("Fuzor_Navisworks.BatchExport", "DALNEVO",
        DisplayName = "Fuzor Batch Sync")]
    [AddInPlugin(AddInLocation.AddIn, LargeIcon = "icons\\FuzorLogo.png")]
    public class FuzorBatchPlugin : AddInPlugin
    {
        private FuzorCommunicator mFuzorComm = FuzorCommunicator.Instance;
        private FuzorPlugin plugin;

        // Keeps track of all the files we want to batch sync
        private Stack<String> FileNames;

        private String currentFile;

        public String SaveFileDirectory;

		private string m_FuzorSkuToLaunch = "";
		private int m_FuzorSkuIndex = -1;
		/// <summary>
		/// Shows the launch dialog, collects files and an output folder, then starts the first
		/// file; later files are driven by StartNextFile.
		/// </summary>
		public override int Execute(params string[] parameters)
		{
			string caption = "Batch Sync";
			var button = MessageBoxButtons.OK;
			BatchSyncForm batchSyncDialog = null;
			try
			{
				batchSyncDialog = new BatchSyncForm(() =>
				{
					if (!IsFuzorRunning())
					{
						// Only asks for a product to launch when no fuzor process exists; an empty
						// or null answer keeps the previous choice.
						string sku = batchSyncDialog.GetFuzorLaunchSku(ref m_FuzorSkuIndex);
						if ((sku != null) && (sku.Length > 0))
						{
							m_FuzorSkuToLaunch = sku;
						}
					}
				}, m_FuzorSkuIndex);
				batchSyncDialog.ShowDialog();
			}
			catch (NoFuzorLaunchException)
			{
				m_FuzorSkuToLaunch = "";
			}
			finally
			{
				if (batchSyncDialog != null) batchSyncDialog.Dispose();
			}

			using var fileDialog = new OpenFileDialog
            {
                Filter = "Navis (*.nwc;*.nwf;*.nwd)|*.nwc;*.nwf;*.nwd",
                Multiselect = true,
                Title = "Batch Files"
            };

            var result = fileDialog.ShowDialog();

            // A stack, so files are processed in reverse of the dialog's order.
            FileNames = new Stack<String>();
            if (result == DialogResult.OK)
            {
                // Add each selected file to the back stack
                foreach (var path in fileDialog.FileNames)
                {
                    FileNames.Push(path);
                }
            }
            else
            {
                // Cancelling either dialog returns before any file is opened.
                return 0;
            }

            MessageBox.Show("Select the directory to save the cache files.",
                caption, button);

            using var folder = new FolderBrowserDialog();
            if (folder.ShowDialog() == DialogResult.OK)
            {
                SaveFileDirectory = folder.SelectedPath;
            }
            else
            {
                return 0;
            }

            // Remove the file from the front of the list and load it in,
            // then start the Fuzor Plugin
            currentFile = FileNames.Pop();
            Autodesk.Navisworks.Api.Application.Automation.OpenFile(currentFile);

            plugin = new FuzorPlugin();
            plugin.m_bIsBatchSync = true;
            plugin.SetFuzorBatchPlugin(this);
			// Each FuzorPlugin gets the same launch choice so every file behaves alike.
			plugin.m_FuzorSkuToLaunch = m_FuzorSkuToLaunch;
			plugin.m_FuzorSkuIndex = m_FuzorSkuIndex;

            // Wait for the scene to be loaded
            while (!plugin.CanExecute().IsEnabled)
                Thread.Sleep(16);

            // export and cleanup scene
            plugin.Execute();

            return 0;
        }

        // kicks off workflow for the next file
        public void StartNextFile()
        {
            if (FileNames.Count == 0)
            {
                // we are done processing files, clean up
                String message = "Batch Sync Complete.";
                String caption = "Batch Sync";
                var button = MessageBoxButtons.OK;

                MessageBox.Show(message, caption, button);
                // open the folder the cached files were saved to; where no program opens folders
                // (Mono without xdg-open) this throws, which would take the host down after a
                // finished batch.
                try
                {
                    System.Diagnostics.Process.Start(SaveFileDirectory);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
            }
            else
            {
                // We still have more files to process
                FuzorCommunicator.ResetInstance();

                // wait for current instance to close
                while (IsFuzorRunning() && mFuzorComm.mConnectState != ConnectState.Disconnected)
                    Thread.Sleep(1000);
                // wait 5 seconds to start a new Fuzor instance so the cache is flushed.
                Thread.Sleep(5000);

                // We still have files to process
                plugin = new FuzorPlugin();
                plugin.m_bIsBatchSync = true;
                plugin.SetFuzorBatchPlugin(this);
                // Unlike Execute, m_FuzorSkuIndex is not copied here.
                plugin.m_FuzorSkuToLaunch = m_FuzorSkuToLaunch;

                // Remove the file from the front of the list and
                // load it in, then start the Fuzor Plugin
                currentFile = FileNames.Pop();
                Autodesk.Navisworks.Api.Application.Automation.OpenFile(currentFile);

                // Wait for the Navis scene to be loaded
                while (!plugin.CanExecute().IsEnabled)
                    Thread.Sleep(16);

                // export and cleanup scene
                plugin.Execute();
            }
        }

        // Check if we're already exporting to Fuzor
        public override CommandState CanExecute()
        {
            // Disabled whenever a connection has left the NotConnected state, so a second batch cannot
            // start mid-export.
            if (mFuzorComm.mConnectState != ConnectState.NotConnected)
                return new CommandState(false);
            else
                return new CommandState(true);
        }

        private bool IsFuzorRunning()
        {
            // Matches any process named fuzor, not only the one this add-in started.
            return Process.GetProcessesByName("fuzor").Length > 0;
        }
    }
}
