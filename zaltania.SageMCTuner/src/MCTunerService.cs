/*
 * Runs as a Windows service that, on start, reads a semicolon-separated port list from settings
 * and creates, records and starts one MCTuner per port; on stop it disposes each recorded tuner.
 * Errors in either step are logged, not rethrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceProcess;
using zaltania.SageMCTuner.Lib;

namespace zaltania.SageMCTuner
{
    public class MCTunerService : System.ServiceProcess.ServiceBase
    {
        private IContainer components = null;
        BaseSettings settings = new BaseSettings();

        List<MCTuner> tuners = new List<MCTuner>();
        public MCTunerService()
        {
            InitializeComponent();
        }

        // Start the service
        protected override void OnStart(string[] args)
        {
            try
            {
                FileLogger.Log(FileLoggerLevel.Info, "SageMCTuner Service start");

                string ports = settings.Ports;
                // Empty entries are dropped, so "5000;;5001;" gives two tuners, on ports 5000 and
                // 5001.
                foreach (string port in ports.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    MCTuner tuner = new MCTuner();

                    // Recorded before Start, so a tuner whose Start throws is still disposed in
                    // OnStop.
                    tuners.Add(tuner);

                    // A non-numeric entry throws here; the catch logs it and later ports get no
                    // tuner, while earlier tuners keep running.
                    tuner.Start(System.Convert.ToInt32(port));
                }
                FileLogger.Log(FileLoggerLevel.Info, "SageMCTuner Service complete start");
            }
            catch (Exception ex)
            {
                // Swallowing the exception lets the service finish starting even with no tuners.
                FileLogger.Log(FileLoggerLevel.Error, "Error in OnStart: {0}", ex.ToString());
            }
        }

        // Stop the service
        protected override void OnStop()
        {
            try
            {
                FileLogger.Log(FileLoggerLevel.Info, "SageMCTuner Service stop");
                foreach (MCTuner tuner in tuners)
                {
                    tuner.Dispose();
                }
                FileLogger.Log(FileLoggerLevel.Info, "SageMCTuner Service complete stop");
            }
            catch (Exception ex)
            {
                FileLogger.Log(FileLoggerLevel.Error, "Error in OnStop: {0}", ex.ToString());
            }
        }

        // Clean up any resources being used
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "MCTunerService";
        }
    }
}
