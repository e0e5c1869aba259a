using baa;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace talrorix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the list of devices from a COM object created by ProgID. Entries are visited by
        /// index, those whose Type is not 1 or whose DeviceID is blank are skipped, and each kept
        /// device gets a name.
        /// </summary>
        private static List<DailyWiaScanner> FindDailyWiaScanners()
        {
            List<DailyWiaScanner> scanners = new List<DailyWiaScanner>();
            // Declared outside the try so the finally block can release whatever was created, even
            // if a later step throws.
            object manager = null;
            object collection = null;

            try
            {
                Type managerType = Type.GetTypeFromProgID(cjg.FX());
                if (managerType == null)
                {
                    // An unregistered ProgID ends the call with an exception instead of an empty
                    // list.
                    throw new NotSupportedException(cjg.Fx());
                }

                manager = Activator.CreateInstance(managerType);
                dynamic deviceManager = manager;
                collection = deviceManager.DeviceInfos;
                dynamic deviceInfos = collection;
                int count = (int)deviceInfos.Count;

                // The collection is indexed from 1 through Count inclusive, so a count of 3 visits
                // indexes 1, 2 and 3.
                for (int displayIndex = 1; displayIndex <= count; displayIndex++)
                {
                    object item = null;
                    try
                    {
                        item = deviceInfos.Item(displayIndex);
                        dynamic device = item;
                        if ((int)device.Type != 1)
                        {
                            continue;
                        }

                        string scannerId = Convert.ToString(
                            device.DeviceID,
                            CultureInfo.InvariantCulture);
                        if (string.IsNullOrWhiteSpace(scannerId))
                        {
                            continue;
                        }

                        // The fallback name is a prefix plus the display index, so index 2 yields
                        // the prefix followed by "2".
                        string name = cjg.fB() + displayIndex.ToString(CultureInfo.InvariantCulture);
                        // A failed property lookup is swallowed, so the device is still listed
                        // under its fallback name.
                        try
                        {
                            dynamic properties = device.Properties;
                            string manufacturerName = Convert.ToString(
                                properties.Item(cjg.fc()).Value,
                                CultureInfo.InvariantCulture);
                            if (!string.IsNullOrWhiteSpace(manufacturerName))
                            {
                                name = manufacturerName;
                            }
                        }
                        catch
                        {
                        }

                        scanners.Add(new DailyWiaScanner
                        {
                            Id = scannerId,
                            Name = name
                        });
                    }
                    finally
                    {
                        // The finally runs on each continue too, so skipped entries are also
                        // released.
                        ReleaseDailyWiaCom(item);
                    }
                }

                return scanners;
            }
            finally
            {
                // The collection is released before the manager it came from.
                ReleaseDailyWiaCom(collection);
                ReleaseDailyWiaCom(manager);
            }
        }

        /// <summary>
        /// The scan runs through RunDailyWiaStaAsync, and the lambda captures scannerId for
        /// AcquireDailyScanJpeg.
        /// </summary>
        private static Task<string> AcquireDailyScanJpegAsync(string scannerId)
        {
            return RunDailyWiaStaAsync(() => AcquireDailyScanJpeg(scannerId));
        }
    }
}
