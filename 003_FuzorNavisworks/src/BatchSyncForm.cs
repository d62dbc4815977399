using System;
using System.Drawing;
using System.Windows.Forms;

namespace Fuzor_Navisworks
{
    /// <summary>
    /// Launch choice of a batch sync: the viewer product to start for the files. OK calls onOk;
    /// closing the window does nothing else. The picker and GetFuzorLaunchSku come from
    /// FuzorLaunchForm, as in SyncOptionsForm.
    /// </summary>
    class BatchSyncForm : FuzorLaunchForm
    {
        public BatchSyncForm(Action onOk, int skuIndex)
            : base("Batch Sync", onOk, skuIndex)
        {
            Label productLabel = new Label();
            productLabel.Text = "Product:";
            productLabel.Location = new Point(12, 16);
            productLabel.Size = new Size(60, 21);

            m_ProductPicker.Location = new Point(76, 12);
            m_ProductPicker.Size = new Size(196, 21);

            m_OkButton.Location = new Point(197, 52);
            m_OkButton.Size = new Size(75, 25);

            ClientSize = new Size(284, 89);
            Controls.Add(productLabel);
            Controls.Add(m_ProductPicker);
            Controls.Add(m_OkButton);
        }
    }
}
