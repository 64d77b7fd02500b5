/*
 * Appends timestamped lines to a log file in a fixed folder under the user's application data. The
 * first call in the process starts the file afresh with a Begin line, and later calls append.
 */
using System;
using System.IO;

namespace Service
{
    class Log
    {
        public static bool mInit = true;
        public static void Logit(String val)
        {
            DateTime dateTime = DateTime.Now;
            String timeStamp = dateTime.ToString();

            // This block sits outside the try, so a failure here reaches the caller and leaves
            // mInit set, and the next call tries again.
            if (mInit)
            {
                Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Yamaha UC\CS700");
                File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Yamaha UC\CS700\CamControlApp.log", timeStamp + ":Begin\r\n");
                mInit = false;
            }

            try
            {

                File.AppendAllText(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Yamaha UC\CS700\CamControlApp.log", timeStamp + ":" + val + "\r\n");

            }
            catch
            {
                // ignore
            }
        }
    }
}
