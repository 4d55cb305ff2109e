/*
 * Checks that the driver's static settings load from ModularityMP3.xml in a prepared folder and
 * that changes saved through the driver read back. It also checks that loading fails with the
 * driver-load operator message once that file is gone.
 */
using System;
using System.IO;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers.Modularity;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModularityMP3.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsAreReadSavedAndMissingFileRefused()
        {
            string folder = TestFolder.WithSettings();

            Assert.Equal(115200, ModularityMP3PINPad.GetDriverConfigObject().BaudRate);
            ModularityMP3DriverConfig settings = ModularityMP3PINPad.GetDriverConfigObject();
            settings.BaudRate = 9600;
            // Reading again after the set returns 9600, showing the change is kept between calls.
            ModularityMP3PINPad.SetDriverConfigObject(settings);
            Assert.Equal(9600, ModularityMP3PINPad.GetDriverConfigObject().BaudRate);

            // With the file deleted, the next read must throw rather than return settings.
            File.Delete(Path.Combine(folder, "ModularityMP3.xml"));
            var error = Assert.Throws<PTxCoreException>(() => ModularityMP3PINPad.GetDriverConfigObject());
            Assert.Equal(Message.GetOperatorText(Message.OperatorMessageID.LOAD_PINPAD_DRIVER_ERROR), error.Message);
        }
    }
}
