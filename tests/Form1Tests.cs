/*
 * Exercises the main window end to end. Each test makes small grey images with System.Drawing,
 * clicks the window's buttons to turn an image into a finger image record, and checks that
 * record's bytes at fixed big-endian offsets. It then reads the record back and checks the logged
 * fields and the exported image, or checks the error texts that the message boxes collected. Every
 * test gets a new instance, with its own temporary folder and window. A record must be created
 * with OpenImageFileButton before OpenFIRButton can read it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using TestGBFIR_GUI_CS;
using Xunit;

// Drives the real main window: its buttons are clicked, and the modal file dialog and message
// boxes they open are answered from a timer.
public class Form1Tests : IDisposable
{
    // A width that is not a multiple of four, so the bitmaps' rows are padded.
    const int Width = 13, Height = 12;
    /// <summary>
    /// A fresh random folder for each test instance. Dispose deletes it recursively, together with
    /// every image and record written there.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly Form1 form = new Form1();
    readonly List<string> shownMessages = new List<string>();

    public Form1Tests()
    {
        Directory.CreateDirectory(dir);
        form.Show();
    }

    public void Dispose()
    {
        form.Dispose();
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Looked up by name among the form's direct children only; a name that isn't found gives null.
    /// </summary>
    ListBox Log { get { return (ListBox)form.Controls["MessagesListBox"]; } }

    // Clicks the named button, answers its file dialog with path (null cancels it) and presses OK
    // on each message box, keeping the box's text.
    void Click(string buttonName, string path)
    {
        // This is the Windows Forms timer, so its ticks run on the UI thread. The modal dialog's
        // own message loop dispatches them while PerformClick below is still blocked.
        Timer timer = new Timer { Interval = 100 };
        timer.Tick += (sender, e) =>
        {
            // Any open form other than the main window is taken to be the dialog; a tick that
            // finds none does nothing and waits for the next one.
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
            if (dialog == null)
                return;
            List<Control> controls = AllControls(dialog).ToList();
            // An editable combo box marks the file dialog. A form without one is treated as a
            // message box.
            ComboBox fileName = controls.OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
            if (fileName != null && path != null)
                fileName.Text = path;
            else if (fileName == null)
                shownMessages.Add((string)dialog.GetType().GetField("msgbox_text",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(dialog));
            // A message box gets OK, a file dialog gets Open when a path is given and Cancel when
            // it is null.
            string answer = fileName == null ? "OK" : path == null ? "Cancel" : "Open";
            // Ampersands are stripped because mnemonic captions such as "&Open" contain them;
            // First throws if no button has the wanted caption.
            controls.OfType<Button>().First(b => b.Text.Replace("&", "") == answer).PerformClick();
        };
        timer.Start();
        ((Button)form.Controls[buttonName]).PerformClick();
        // PerformClick returns only after the handler and every modal box it opened have closed,
        // so the timer is no longer needed here.
        timer.Dispose();
    }

    /// <summary>
    /// Depth-first: each control is yielded before its own children, so nested dialog controls are
    /// found too.
    /// </summary>
    static IEnumerable<Control> AllControls(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (Control grandChild in AllControls(child))
                yield return grandChild;
        }
    }

    static byte[] GreyLevels()
    {
        byte[] pixels = new byte[Width * Height];
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = (byte)(i * 37 + 11);
        return pixels;
    }

    // Writes an 8-bit indexed grey image of GreyLevels() in the given format.
    string MakeImage(string name, ImageFormat format)
    {
        using (Bitmap image = new Bitmap(Width, Height, PixelFormat.Format8bppIndexed))
        {
            ColorPalette palette = image.Palette;
            // Palette index i is grey level i, so the index written equals the grey level.
            for (int i = 0; i < 256; i++)
                palette.Entries[i] = Color.FromArgb(i, i, i);
            // The Palette getter returns a copy, so the edited palette must be assigned back.
            image.Palette = palette;
            BitmapData data = image.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            byte[] levels = GreyLevels();
            for (int row = 0; row < Height; row++)
                Marshal.Copy(levels, row * Width, data.Scan0 + row * data.Stride, Width);
            image.UnlockBits(data);
            string path = Path.Combine(dir, name);
            image.Save(path, format);
            return path;
        }
    }

    static byte[] SavedGreyLevels(string path)
    {
        using (Bitmap image = new Bitmap(path))
        {
            // Requires the saved file to load as 8-bit indexed. The indexes are then turned back
            // into grey levels through the palette's red channel.
            BitmapData data = image.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
            byte[] indexes = new byte[Width * Height];
            for (int row = 0; row < Height; row++)
                Marshal.Copy(data.Scan0 + row * data.Stride, indexes, row * Width, Width);
            image.UnlockBits(data);
            return indexes.Select(index => image.Palette.Entries[index].R).ToArray();
        }
    }

    /// <summary>
    /// Example: the length field of the ISO record below holds 00 00 00 00 00 CA at bytes 8 to 13,
    /// which gives 202.
    /// </summary>
    static long BigEndian(byte[] bytes, int offset, int size)
    {
        long value = 0;
        for (int i = 0; i < size; i++)
            value = (value << 8) | bytes[offset + i];
        return value;
    }

    [Fact]
    public void Start_OffersIsoAndAnsiWithIsoSelected()
    {
        ComboBox storage = (ComboBox)form.Controls["StorageOptionsComboBox"];
        // Exactly two entries, in this order; index 1 is the ANSI choice that later tests select.
        Assert.Equal(new object[] { "ISO-IEC 19794-4", "ANSI/INCITS 381" }, storage.Items.Cast<object>().ToArray());
        Assert.Equal(0, storage.SelectedIndex);
        Assert.Empty(Log.Items);
    }

    [Fact]
    public void CreateFir_IsoFromBmp_HoldsHeaderAndPixels()
    {
        Click("OpenImageFileButton", MakeImage("finger.bmp", ImageFormat.Bmp));

        // The record is written next to the image under the image's name, with an extension for
        // the chosen storage.
        string firPath = Path.Combine(dir, "finger.fir-iso");
        Assert.Equal("FIR saved in " + firPath, Log.Items[Log.Items.Count - 1]);
        byte[] record = File.ReadAllBytes(firPath);
        // 32 header bytes + 14 finger header bytes + 13 × 12 = 156 pixels gives 202. The BMP is
        // therefore stored as raw grey bytes without row padding.
        Assert.Equal(32 + 14 + Width * Height, record.Length);
        Assert.Equal("FIR\0010\0", Encoding.ASCII.GetString(record, 0, 8));
        Assert.Equal(record.Length, BigEndian(record, 8, 6));
        // Bytes 16–17 hold acquisition level 31 and byte 18 holds the finger count of 1, matching
        // the logged fields in the reading test.
        Assert.Equal(31, BigEndian(record, 16, 2));
        Assert.Equal(1, record[18]);
        // The finger header starts right after the 32-byte ISO header; the width sits at its bytes
        // 9–10.
        Assert.Equal(Width, BigEndian(record, 32 + 9, 2));
        Assert.Equal(GreyLevels(), record.Skip(32 + 14).ToArray());
    }

    [Fact]
    public void CreateFir_AnsiFromPng_HoldsPngBytes()
    {
        string png = MakeImage("finger.png", ImageFormat.Png);
        ((ComboBox)form.Controls["StorageOptionsComboBox"]).SelectedIndex = 1;
        Click("OpenImageFileButton", png);

        byte[] record = File.ReadAllBytes(Path.Combine(dir, "finger.fir-ansi"));
        byte[] source = File.ReadAllBytes(png);
        // The ANSI header is 4 bytes longer, and the PNG file's bytes are stored whole rather than
        // decoded.
        Assert.Equal(36 + 14 + source.Length, record.Length);
        Assert.Equal(record.Length, BigEndian(record, 8, 6));
        // With the 4 extra ANSI bytes, the compression byte is at 33; its value 5 is also what the
        // read-back log reports.
        Assert.Equal(5, record[33]);
        Assert.Equal(source, record.Skip(36 + 14).ToArray());
    }

    [Fact]
    public void ReadFir_IsoRecord_LogsFieldsAndSavesPixels()
    {
        Click("OpenImageFileButton", MakeImage("finger.bmp", ImageFormat.Bmp));
        // Reads the record that the previous click wrote.
        Click("OpenFIRButton", Path.Combine(dir, "finger.fir-iso"));

        string[] log = Log.Items.Cast<string>().ToArray();
        foreach (string line in new[] { "FIR ImageAcquisitionLevel: 31", "FIR CaptureDeviceID: 0", "FIR ScaleUnits: 1",
            "FIR ScanResolutionH: 500", "FIR ImageResolutionV: 500", "FIR PixelDepth: 8", "FIR ImageCompressionAlgorithm: 0",
            "Number of records = 1", "    Count View = 1", "    View Number = 1", "    Image Quality = 100",
            "    FingerPosition = 1", "    ImpressionType = 1", "    Image Width = " + Width, "    Image Height = " + Height })
            Assert.Contains(line, log);
        // The exported image is compared by decoded grey levels rather than file bytes, so
        // differences in the BMP header don't matter.
        Assert.Equal(GreyLevels(), SavedGreyLevels(Path.Combine(dir, "finger_0.bmp")));
    }

    [Fact]
    public void ReadFir_AnsiRecordOfPng_SavesPngUnchanged()
    {
        string png = MakeImage("finger.png", ImageFormat.Png);
        ((ComboBox)form.Controls["StorageOptionsComboBox"]).SelectedIndex = 1;
        Click("OpenImageFileButton", png);
        Click("OpenFIRButton", Path.Combine(dir, "finger.fir-ansi"));

        Assert.Contains("FIR ImageCompressionAlgorithm: 5", Log.Items.Cast<string>());
        Assert.Equal(File.ReadAllBytes(png), File.ReadAllBytes(Path.Combine(dir, "finger_0.png")));
    }

    [Fact]
    public void CreateFir_RefusesCancelAndUnsupportedImages()
    {
        // A null path cancels the dialog, which is expected to produce the "Cannot open file"
        // message.
        Click("OpenImageFileButton", null);
        using (Bitmap colour = new Bitmap(Width, Height, PixelFormat.Format24bppRgb))
            colour.Save(Path.Combine(dir, "colour.bmp"), ImageFormat.Bmp);
        Click("OpenImageFileButton", Path.Combine(dir, "colour.bmp"));
        Click("OpenImageFileButton", MakeImage("finger.gif", ImageFormat.Gif));

        // shownMessages fills in click order: cancel, then the 24-bit colour BMP, then the GIF.
        Assert.Equal(new[] {
            "Exception in function OpenImageFileButton_Click: Cannot open file",
            "Exception in function OpenImageFileButton_Click: ERROR IN LOADING IMAGE, INCORRECT PIXEL FORMAT",
            "Exception in function OpenImageFileButton_Click: ERROR IN LOADING IMAGE, RAW FORMAT NOT SUPPORTED" }, shownMessages);
        // None of the three clicks may leave a record of either storage type.
        Assert.Empty(Directory.GetFiles(dir, "*.fir-*"));
    }

    [Fact]
    public void ReadFir_RefusesOtherExtensionAndTruncatedRecord()
    {
        Click("OpenImageFileButton", MakeImage("finger.bmp", ImageFormat.Bmp));
        string firPath = Path.Combine(dir, "finger.fir-iso");
        byte[] record = File.ReadAllBytes(firPath);
        // Dropping 10 bytes makes the file 192 bytes while its length field still says 202.
        File.WriteAllBytes(firPath, record.Take(record.Length - 10).ToArray());
        // A .bmp is refused by its extension before any record is read.
        Click("OpenFIRButton", Path.Combine(dir, "finger.bmp"));
        Click("OpenFIRButton", firPath);

        Assert.Equal(2, shownMessages.Count);
        Assert.Equal("Exception in function OpenFIRButton_Click: file extension not allowed", shownMessages[0]);
        Assert.StartsWith("Function GBFIR_ReadFIRFromBuffer returned ", shownMessages[1]);
        // Only a non-zero result is required, not a particular error code.
        Assert.NotEqual("Function GBFIR_ReadFIRFromBuffer returned 0", shownMessages[1]);
        // A failed read must not export any image.
        Assert.False(File.Exists(Path.Combine(dir, "finger_0.bmp")));
    }
}
