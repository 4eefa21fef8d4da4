/*
 * Handles the main form's menu items. The open item toggles the serial Modbus link. After a
 * successful open it reloads the quantity lists, channel mask, number formats and temperature unit
 * from the controller profile. Either way it re-reads the port state, saves it with the Modbus
 * settings and refreshes the title and status label. The About item can unlock a factory UI that
 * adds extra tabs and a DAC calibration menu item, and two check items set plot lock flags.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;

namespace BRADEMEX
{
  public partial class FormMain : System.Windows.Forms.Form
	{
    private void openToolStripMenuItem_Click(object sender, EventArgs e)
    {
      // The echo test flag and the test itself are switched off first, whichever direction the
      // port is toggled.
      if(bModbusEchoTest_Enable) {
        bModbusEchoTest_Enable = false;
        ModbusEchoTest(false);
      }
			// portOpen picks the direction: an open port is closed, a closed one is opened. The
			// label and display timer change only when Close reports success.
			if(Ctrl_Profile.ctrl.portOpen)
			{
				if(Modbus_Poll.modbus.Close())
				{
					openToolStripMenuItem.Text = get_local_string("MB_Open");
					timerDisplay.Stop();
				}
			}
			else
			{
				// Data bits are fixed at 8 and every other link setting comes from the profile.
				// port485 is passed here and, once the open succeeds, also becomes CheckStationID.
				if(Modbus_Poll.modbus.Open(Ctrl_Profile.ctrl.portName, Ctrl_Profile.ctrl.portRate, 8, Ctrl_Profile.ctrl.portParity, Ctrl_Profile.ctrl.portStopBits, Ctrl_Profile.ctrl.portReadTimeout, Ctrl_Profile.ctrl.portWriteTimeout, Ctrl_Profile.ctrl.portMaxTrial, Ctrl_Profile.ctrl.port485))
				{
					Modbus_Poll.modbus.CheckStationID = Ctrl_Profile.ctrl.port485;
					openToolStripMenuItem.Text = get_local_string("MB_Close");
					Ctrl_Profile.ctrl.portOpen = Modbus_Poll.modbus.IsOpen();
          // Both quantity combo boxes are refilled from the same profile list, so their indexes
          // line up with positions in physical_quantitys.
          comboBoxQuantity1.Items.Clear();
          comboBoxQuantity2.Items.Clear();
          foreach (string value in Ctrl_Profile.ctrl.physical_quantitys)
          {
            comboBoxQuantity1.Items.Add(value);
            comboBoxQuantity2.Items.Add(value);
          }
          // The display timer is set up here only if plotting had already been started.
          if (plot_start) {
            InitTimerDisplay();
          }
          InitSelectedTab(tabControlMain.SelectedIndex);
          DisplayArray.SetMask(Ctrl_Profile.ctrl.factoryChannelMask);
          // Format slot 4 shows two decimals when unitiAQVOC2CO is set and whole numbers
          // otherwise.
          if(Ctrl_Profile.ctrl.unitiAQVOC2CO) {
            DisplayFormat[4] = "F2";
          } else {
            DisplayFormat[4] = "F0";
          }
          // The unit text of the quantity at QuantityIdx[0] switches between Fahrenheit and
          // Celsius, and the check box then mirrors the same flag.
          if(Ctrl_Profile.ctrl.unitTemperatureC2F) {
            DisplayArray.ResetUnit(QuantityIdx[0], " °F");
          } else {
            DisplayArray.ResetUnit(QuantityIdx[0], " °C");
          }
          checkBoxDegreeFahrenheit.Checked = Ctrl_Profile.ctrl.unitTemperatureC2F;
				}
			}
			// Re-read after either branch, so a failed open or close still leaves portOpen
			// matching the real port before ini_write_modbus_all saves it.
			Ctrl_Profile.ctrl.portOpen = Modbus_Poll.modbus.IsOpen();
      InitFormTitle();
			ini_write_modbus_all(Ctrl_Profile.ctrl.portOpen);
			Ctrl_Profile.ctrl.ctrlStatus = "Open Port";
			updateStatusLabel();
		}
    private void backgroundImageToolStripMenuItem_Click(object sender, EventArgs e)
    {
      OpenFileDialog OpenImage = new OpenFileDialog();
      OpenImage.InitialDirectory = "C:\\";
      OpenImage.Filter = "jpg files (*.jpg)|*.jpg|bmp files (*.bmp)|*.bmp|png files (*.png)|*.png|All files (*.*)|*.*";
      OpenImage.FilterIndex = 1;
      OpenImage.RestoreDirectory = true;
      OpenImage.CheckFileExists = true;
      // Cancelling the dialog does nothing. A chosen file that SetBackImage cannot load is
      // reported with its full path.
      if(OpenImage.ShowDialog() == DialogResult.OK) {
        if (!DisplayArray.SetBackImage(OpenImage.FileName)) {
          AckAction("ERROR", "Open Image File \"" + OpenImage.FileName + "\" Failed");
        }
      }
    }
    /// <summary>
    /// Adds the factory and ENG tabs, shows the factory-only info controls, sets bFactoryMode and
    /// appends a DAC calibration item to the file menu. Each call appends another menu item, so the
    /// shown caller checks bFactoryMode first.
    /// </summary>
    private void enable_factory_ui()
    {
      tabControlMain.Controls.Add(tabPageFactory);
      tabControlMain.Controls.Add(tabPageENG_1);
      tabControlMain.Controls.Add(tabPageENG_2);
      tabControlMain.Controls.Add(tabPageENG_3);
      tabControlMain.Controls.Add(tabPageENG_4);
      tabControlMain.Controls.Add(tabPageENG_5);
      bFactoryMode = true;
      labelInfo_SensorICLabel.Visible = true;
      labelInfo_SensorIC.Visible = true;
      labelInfo_CO2ModuleLabel.Visible = true;
      labelInfo_CO2Module.Visible = true;
      buttonInfo_Write.Visible = true;
      buttonInfo_Open.Visible = true;
      // Create the new menu item.
      ToolStripMenuItem dynamicMenuItem = new ToolStripMenuItem();
      dynamicMenuItem.Name = "dynamicItem";
      dynamicMenuItem.Tag = "Specify DAC Calibration Points";
      dynamicMenuItem.Text = "Set DAC Calib Points";
      // Register the Click event handler.
      dynamicMenuItem.Click += new EventHandler(Menu_Set_DAC_Points_ClickHandler);
      // Add the new menu item to the file menu.
      fileToolStripMenuItem.DropDownItems.Add(dynamicMenuItem);
    }
    private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
    {
      UI05.AboutBox aboutBox = new UI05.AboutBox();
      aboutBox.ShowDialog();
      aboutBox.Dispose();
      // The factory UI is unlocked only after the About box has closed. It is not unlocked again
      // while bFactoryMode stays set.
      if(!bFactoryMode && Ctrl_Profile.ctrl.factoryModeEnabled) {
        enable_factory_ui();
      }
    }
    private void exitToolStripMenuItem_Click(object sender, EventArgs e)
    {
      Close();
    }
    private void LockTabStripMenuItem_CheckStateChanged(object sender, EventArgs e)
    {
      if (LockTabStripMenuItem.CheckState == CheckState.Checked) {
        plot_lock_tab = true;
      } else {
        plot_lock_tab = false;
      }
    }

    /// <summary>
    /// The Freeze Plot item drives plot_lock_axis_x, just as the lock tab item drives
    /// plot_lock_tab.
    /// </summary>
    private void FreezePlotStripMenuItem_CheckStateChanged(object sender, EventArgs e)
    {
      if (FreezePlotStripMenuItem.CheckState == CheckState.Checked) {
        plot_lock_axis_x = true;
      } else {
        plot_lock_axis_x = false;
      }
    }
    /* Factory Mode Menu */
    private void Menu_Set_DAC_Points_ClickHandler(Object sender, EventArgs e)
    {
      ToolStripMenuItem menuItemClicked = (ToolStripMenuItem)sender;
      /* Check Enable Factory Mode First */
      if(!Ctrl_Profile.ctrl.brademex_factory_dac(1)) {
        AckAction("Modbus Error", "Enable Factory Mode Failed");
        return;
      }
      // The DAC points are loaded into the profile only after brademex_factory_dac(1) succeeds.
      // The SetDAC dialog is then shown modally and disposed when it closes.
      Ctrl_Profile.ctrl.LoadDACPoints();
      UI05.Calib.SetDAC DACForm = new UI05.Calib.SetDAC();
      DACForm.ShowDialog();
      DACForm.Dispose();
    }
  }
}
