/*
 * Turns fingerprint image files into FIR record files and back again by calling a native library
 * through GBFIR_DllWrapper. The create handler loads an 8-bit image, makes a FIR with fixed header
 * values, adds the image, serializes it and writes it next to the source file. The read handler
 * loads a .fir-iso or .fir-ansi file, logs its header, then saves each finger record as its own
 * image file. Neither handler passes a handle: each library call works on the FIR set up by
 * GBFIR_CreateFIR or GBFIR_ReadFIRFromBuffer, until GBFIR_FreeFIR releases it. Progress and errors
 * are appended to MessagesListBox, which each new image run clears first.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

using GBFIR_NET_WRAPPER;

namespace TestGBFIR_GUI_CS
{
    public partial class Form1 : Form
    {

        // user definitions
        public class TestFIR_Globals
        {
            /// <summary>
            /// Display text of the first combo entry; the create handler tests only SelectedIndex
            /// == 0, which picks storage type 1 and the .fir-iso extension.
            /// </summary>
            public static String ISOIEC = "ISO-IEC 19794-4";
            /// <summary>
            /// Display text of the second entry; any index other than 0 gives storage type 2 and
            /// the .fir-ansi extension.
            /// </summary>
            public static String ANSI = "ANSI/INCITS 381";
        }

        /// <summary>
        /// Shows a library status both in a modal box and in the log, so it stays visible after the
        /// box is closed; RetVal appears as the raw integer.
        /// </summary>
        public void ShowError(String Function, int RetVal)
        {
            String messageToLog = "Function " + Function + " returned " + RetVal;
            MessageBox.Show(messageToLog);
            MessagesListBox.Items.Add(messageToLog);
        }

        /// <summary>
        /// Reports in the same two places as ShowError, for caught exceptions and for input the
        /// handlers reject themselves, such as a wrong pixel format or extension.
        /// </summary>
        public void ShowException(String Function, String exMessage)
        {
            String messageToLog = "Exception in function " + Function + ": " + exMessage;
            MessageBox.Show(messageToLog);
            MessagesListBox.Items.Add(messageToLog);
        }

        public Form1()
        {
            InitializeComponent();

            // combo box initialization
            this.StorageOptionsComboBox.Items.Clear();
            // The order of insertion matters, because the handlers map by index and not by text,
            // so the ISO entry must stay at index 0.
            this.StorageOptionsComboBox.Items.Add(TestFIR_Globals.ISOIEC);
            this.StorageOptionsComboBox.Items.Add(TestFIR_Globals.ANSI);
            // Preselecting index 0 makes ISO storage the default before the user touches the combo
            // box.
            this.StorageOptionsComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Appends to the log without a dialog; the create handler uses it for the pixel format
        /// line, and other log lines go to Items directly.
        /// </summary>
        private void LogMessage(String messageToLog)
        {
            this.MessagesListBox.Items.Add(messageToLog);
        }

        /// <summary>
        /// Runs the whole create sequence in order: CreateFIR, then AddImageToFIR, then GetFIRLen
        /// and WriteFIRToBuffer, then FreeFIR, and only then the file write.
        /// </summary>
        private void OpenImageFileButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Open file selector popup window
                OpenFileDialog fileDialog = new OpenFileDialog();
                // The dialog result is not tested; a cancelled dialog leaves FileName empty, and
                // the check below catches that.
                fileDialog.ShowDialog();
                String dlgFilename = fileDialog.FileName;

                // An empty name lands in the else branch and is reported as "Cannot open file".
                if ((dlgFilename != null) && (dlgFilename != ""))
                {
                    // Clear messages log box
                    MessagesListBox.Items.Clear();

                    // directory path to saved files
                    String dirFilePath = Path.GetDirectoryName(fileDialog.FileName);
                    // filename without extension to saved files
                    String fileRootName = Path.GetFileNameWithoutExtension(fileDialog.FileName);
                    // original file extension
                    String fileExtension = Path.GetExtension(fileDialog.FileName);
                    // unmanaged pointer of image buffer to be added
                    IntPtr imageBuffPtr = IntPtr.Zero;
                    // image managed buffer
                    byte[] imageBuffMngd = null;
                    // image compression algorithm
                    byte compressionAlgorithm = 0;

                    // Specify image buffer and compression
                    // also create FIR record

                    using Bitmap gbimage = new Bitmap(dlgFilename);
                    LogMessage("PixelFormat: " + gbimage.PixelFormat);
                    // This check runs before the extension dispatch, so .jpg and .png inputs must
                    // also decode as 8-bit indexed images, even though their file bytes, not their
                    // pixels, are what gets stored.
                    if (gbimage.PixelFormat != PixelFormat.Format8bppIndexed)
                    {
                        ShowException("OpenImageFileButton_Click", "ERROR IN LOADING IMAGE, INCORRECT PIXEL FORMAT");
                        return;
                    }

                    // Extension matching is exact and case-sensitive, so ".BMP" or ".jpeg" falls
                    // to the unsupported branch. BMP is stored as raw pixels, while JPEG and PNG
                    // are stored as their whole encoded files.
                    if (fileExtension == ".bmp")
                    {
                        BitmapData bmpdata =
                            gbimage.LockBits(new Rectangle(0, 0, gbimage.Width, gbimage.Height),
                            ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
                        // Marshal.Copy has no pointer-to-pointer form, so pixels go through the
                        // managed array; a 256 x 360 image gives 92160 bytes. Locked rows are
                        // padded to bmpdata.Stride, so they are copied one by one.
                        imageBuffPtr = Marshal.AllocHGlobal(gbimage.Width * gbimage.Height);
                        imageBuffMngd = new byte[gbimage.Height * gbimage.Width];
                        for (int row = 0; row < gbimage.Height; row++)
                            Marshal.Copy(bmpdata.Scan0 + row * bmpdata.Stride, imageBuffMngd, row * gbimage.Width, gbimage.Width);
                        // The library receives the packed array, exactly Width*Height bytes with
                        // no row padding.
                        Marshal.Copy(imageBuffMngd, 0, imageBuffPtr, imageBuffMngd.Length);
                        // The bits are unlocked only after both copies, so Scan0 stays valid while
                        // rows are read from it.
                        gbimage.UnlockBits(bmpdata);
                        // Code 0x00 marks uncompressed pixels; the read handler tests the same
                        // codes (0x00, 0x03, 0x05) to choose the output format.
                        compressionAlgorithm = 0x00;
                    }
                    else if (fileExtension == ".jpg")
                    {
                        // The file is passed through unchanged: the library gets the encoded JPEG
                        // stream and its full length.
                        imageBuffMngd = File.ReadAllBytes(fileDialog.FileName);
                        imageBuffPtr = Marshal.AllocHGlobal(imageBuffMngd.Length);
                        Marshal.Copy(imageBuffMngd, 0, imageBuffPtr, imageBuffMngd.Length);
                        // Code 0x03 is the one the read handler maps back to ".jpg".
                        compressionAlgorithm = 0x03;
                    }
                    else if (fileExtension == ".png")
                    {
                        imageBuffMngd = File.ReadAllBytes(fileDialog.FileName);
                        imageBuffPtr = Marshal.AllocHGlobal(imageBuffMngd.Length);
                        Marshal.Copy(imageBuffMngd, 0, imageBuffPtr, imageBuffMngd.Length);
                        // Code 0x05 is the one the read handler maps back to ".png".
                        compressionAlgorithm = 0x05;
                    }
                    else
                    {
                        // Any other extension stops here before any unmanaged memory is allocated,
                        // so nothing needs freeing.
                        ShowException("OpenImageFileButton_Click", "ERROR IN LOADING IMAGE, RAW FORMAT NOT SUPPORTED");
                        return;
                    }

                    // Create FIR
                    int firStorageType = (StorageOptionsComboBox.SelectedIndex == 0) ? 1 : 2;
                    int retVal;
                    // Storage type 1 or 2 follows the combo box, and the compression code follows
                    // the branch above; the other arguments are the fixed header values as
                    // labelled. A return of 0 means success.
                    retVal = GBFIR_DllWrapper.GBFIR_CreateFIR(       // create new FIR
                                firStorageType,                      // storage type
                                31,                                  // TOTAL FILE LENGTH
                                IntPtr.Zero,                         // CreatorElement
                                0,                                   // Scale
                                1,                                   // Sensor Resolution Unit
                                500,                                 // Sensor Horizontal Resolution
                                500,                                 // Sensor Vertical Resolution
                                500,                                 // Image Horizontal Resolution
                                500,                                 // Image Vertical Resolution
                                8,                                   // Pixel Depth
                                compressionAlgorithm                 // Image Compresion Algorithm
                    );
                    // This path frees only the image buffer and does not call GBFIR_FreeFIR,
                    // unlike every failure path after creation succeeded.
                    if (retVal != 0)
                    {
                        ShowError("GBFIR_CreateFIR", retVal);
                        Marshal.FreeHGlobal(imageBuffPtr);
                        return;
                    }
                    // The add call below passes imageBuffMngd.Length as the data length:
                    // Width*Height for BMP and the file size for JPEG or PNG. Width and height
                    // come from the decoded bitmap in all three cases.
                    this.MessagesListBox.Items.Add("FIR created succesfully");

                    // Add image to FIR
                    retVal = GBFIR_DllWrapper.GBFIR_AddImageToFIR(
                                imageBuffPtr,                        // imageData
                                imageBuffMngd.Length,                // imageDataLen
                                gbimage.Width,                       // imageWidth
                                gbimage.Height,                      // imageHeight
                                1,                                   // imagePosition
                                1,                                   // impressionType
                                100,                                 // imageQuality
                                0,                                   // imageXOffset
                                0                                    // imageYOffset
                    );
                    // A FIR exists by this point, so a failure releases both the image buffer and
                    // the library's FIR.
                    if (retVal != 0)
                    {
                        ShowError("GBFIR_AddImageToFIR", retVal);
                        Marshal.FreeHGlobal(imageBuffPtr);
                        GBFIR_DllWrapper.GBFIR_FreeFIR();
                        return;
                    }
                    this.MessagesListBox.Items.Add("image added to FIR succesfully");
                    // Nothing later in this handler uses imageBuffPtr, so it is released as soon
                    // as the add succeeds.
                    Marshal.FreeHGlobal(imageBuffPtr);

                    // Save FIR
                    int TotalFIRBuffLen = GBFIR_DllWrapper.GBFIR_GetFIRLen();
                    this.MessagesListBox.Items.Add("FIRBuffLen = " + TotalFIRBuffLen);
                    // The write call takes no length, so this buffer must be sized from
                    // GBFIR_GetFIRLen.
                    IntPtr TotalFIRBuff = Marshal.AllocHGlobal(TotalFIRBuffLen); // allocate unmanaged memory
                    retVal = GBFIR_DllWrapper.GBFIR_WriteFIRToBuffer(TotalFIRBuff);
                    // On failure both the output buffer and the FIR are released before returning.
                    if (retVal != 0)
                    {
                        ShowError("GBFIR_WriteFIRToBuffer", retVal);
                        Marshal.FreeHGlobal(TotalFIRBuff);
                        GBFIR_DllWrapper.GBFIR_FreeFIR();
                        return;
                    }
                    this.MessagesListBox.Items.Add("FIR written to buffer succesfully");

                    // free memory allocated by GBFIR_CreateFIR
                    GBFIR_DllWrapper.GBFIR_FreeFIR();

                    // write the FIR to a file
                    String filenameExtension = (StorageOptionsComboBox.SelectedIndex == 0) ? ".fir-iso" : ".fir-ansi";
                    // Example: a source of C:\imgs\f1.bmp with index 0 gives "C:\imgs" + "/" +
                    // "f1" + ".fir-iso".
                    String firfilename = dirFilePath + "/" + fileRootName + filenameExtension;
                    // The image array is reused to hold the serialized FIR, because the image
                    // bytes are already in the library.
                    imageBuffMngd = new byte[TotalFIRBuffLen];
                    Marshal.Copy(TotalFIRBuff, imageBuffMngd, 0, TotalFIRBuffLen);
                    // The unmanaged copy is freed before the file write, so an exception from the
                    // write leaves no unmanaged buffer allocated.
                    Marshal.FreeHGlobal(TotalFIRBuff);
                    // An existing file with the same name is overwritten.
                    File.WriteAllBytes(firfilename, imageBuffMngd);
                    this.MessagesListBox.Items.Add("FIR saved in " + firfilename);
                }
                else
                {
                    // Reached when the dialog was cancelled or returned no name.
                    this.ShowException("OpenImageFileButton_Click", "Cannot open file");
                }
            }
            catch (Exception exc)
            {
                // Exceptions from bitmap loading, file I/O or marshaling end here and are reported
                // in both the dialog and the log.
                this.ShowException("OpenImageFileButton_Click", exc.Message);
            }
        }

        /// <summary>
        /// Loads a FIR file into the library, logs its header, then for each finger record fetches
        /// the header, the size and the image, and saves a file named after the FIR plus the record
        /// index.
        /// </summary>
        private void OpenFIRButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Open file selector popup window
                OpenFileDialog fileDialog = new OpenFileDialog();
                fileDialog.ShowDialog();
                String dlgFilename = fileDialog.FileName;

                // As in the create handler, an empty name means the dialog was cancelled.
                if ((dlgFilename != null) && (dlgFilename != ""))
                {
                    string extension = Path.GetExtension(fileDialog.FileName);
                    this.MessagesListBox.Items.Add("extension: " + extension);
                    int firStorageType;
                    // The storage type comes from the extension and mirrors the create handler
                    // (.fir-iso gives 1, .fir-ansi gives 2); the matching is case-sensitive.
                    if (extension == ".fir-iso")
                    {
                        firStorageType = 1;
                    }
                    else if (extension == ".fir-ansi")
                    {
                        firStorageType = 2;
                    }
                    else
                    {
                        this.ShowException("OpenFIRButton_Click", "file extension not allowed");
                        return;
                    }

                    // Read FIR
                    byte[] TotalFIRBuffMngd = File.ReadAllBytes(fileDialog.FileName);
                    IntPtr TotalFIRBuff = Marshal.AllocHGlobal(TotalFIRBuffMngd.Length);  // allocate unmanaged memory
                    Marshal.Copy(TotalFIRBuffMngd, 0, TotalFIRBuff, TotalFIRBuffMngd.Length);
                    // On success, the header and finger calls below read the FIR loaded here until
                    // GBFIR_FreeFIR runs at the end.
                    int retVal = GBFIR_DllWrapper.GBFIR_ReadFIRFromBuffer(TotalFIRBuff, TotalFIRBuffMngd.Length, firStorageType);
                    if (retVal != 0)
                    {
                        ShowError("GBFIR_ReadFIRFromBuffer", retVal);
                        Marshal.FreeHGlobal(TotalFIRBuff);
                        return;
                    }
                    this.MessagesListBox.Items.Add("FIR read from buffer succesfully");

                    UInt16 imageAcqLevel = 0, captureDeviceID = 0, scanResolutionH = 0, scanResolutionV = 0,
                        imageResolutionH = 0, imageResolutionV = 0;
                    byte scaleUnits = 0, pixelDepth = 0, imageCompAlg = 0;
                    // A 4-byte unmanaged block is passed for the creator element; its contents are
                    // never read here, and it is freed right after the call whatever retVal is.
                    IntPtr creatorElementPtr = Marshal.AllocHGlobal(4);
                    retVal = GBFIR_DllWrapper.GBFIR_GetFIRHeaderFields(
                        ref imageAcqLevel, creatorElementPtr, ref captureDeviceID, ref scaleUnits,
                        ref scanResolutionH, ref scanResolutionV, ref imageResolutionH, ref imageResolutionV,
                        ref pixelDepth, ref imageCompAlg );
                    Marshal.FreeHGlobal(creatorElementPtr);
                    // A FIR was loaded, so this failure releases both the file buffer and the FIR.
                    if (retVal != 0)
                    {
                        ShowError("GBFIR_GetFIRHeaderFields", retVal);
                        Marshal.FreeHGlobal(TotalFIRBuff);
                        GBFIR_DllWrapper.GBFIR_FreeFIR();
                        return;
                    }
                    this.MessagesListBox.Items.Add("FIR fields got succesfully");
                    this.MessagesListBox.Items.Add("FIR ImageAcquisitionLevel: " + imageAcqLevel);
                    this.MessagesListBox.Items.Add("FIR CaptureDeviceID: " + captureDeviceID);
                    this.MessagesListBox.Items.Add("FIR ScaleUnits: " + scaleUnits);
                    this.MessagesListBox.Items.Add("FIR ScanResolutionH: " + scanResolutionH);
                    this.MessagesListBox.Items.Add("FIR ScanResolutionV: " + scanResolutionV);
                    this.MessagesListBox.Items.Add("FIR ImageResolutionH: " + imageResolutionH);
                    this.MessagesListBox.Items.Add("FIR ImageResolutionV: " + imageResolutionV);
                    this.MessagesListBox.Items.Add("FIR PixelDepth: " + pixelDepth);
                    // imageCompAlg is logged here and also reused below to choose how each finger
                    // image is written.
                    this.MessagesListBox.Items.Add("FIR ImageCompressionAlgorithm: " + imageCompAlg);
                    // No later call in this handler passes the file buffer, so it is freed once
                    // the header has been read.
                    Marshal.FreeHGlobal(TotalFIRBuff);


                    // Get number of fingers stored
                    int numRecords = GBFIR_DllWrapper.GBFIR_GetNumberOfFingers();
                    this.MessagesListBox.Items.Add("Number of records = " + numRecords);

                    // For each finger, get image characteristics and image buffer
                    for (int recIndex = 0; recIndex < numRecords; recIndex++)
                    {
                        this.MessagesListBox.Items.Add("### Record " + recIndex);

                        byte countView = 0, viewNumber = 0;
                        int imageQuality = 0, fingerPosition = 0, impressionType = 0;
                        // Records are fetched by zero-based index, so recIndex runs from 0 to
                        // numRecords-1; a count of 0 or less skips the loop and goes straight to
                        // FreeFIR.
                        retVal = GBFIR_DllWrapper.GBFIR_GetFingerRecordHeaderFields(recIndex, 
                            ref countView, ref viewNumber, ref imageQuality, ref fingerPosition, ref impressionType);
                        // Failures inside the loop release the FIR and return; files already saved
                        // for earlier records stay on disk.
                        if (retVal != 0)
                        {
                            ShowError("GBFIR_GetFingerRecordHeaderFields", retVal);
                            GBFIR_DllWrapper.GBFIR_FreeFIR();
                            return;
                        }
                        this.MessagesListBox.Items.Add("    Count View = " + countView);
                        this.MessagesListBox.Items.Add("    View Number = " + viewNumber);
                        this.MessagesListBox.Items.Add("    Image Quality = " + imageQuality);
                        this.MessagesListBox.Items.Add("    FingerPosition = " + fingerPosition);
                        this.MessagesListBox.Items.Add("    ImpressionType = " + impressionType);

                        int imageBuffLen = 0;
                        // The size is queried first because GetFingerImage writes into a buffer
                        // the caller allocates with exactly this length.
                        retVal = GBFIR_DllWrapper.GBFIR_GetFingerImageSize(recIndex, ref imageBuffLen);
                        if (retVal != 0)
                        {
                            ShowError("GBFIR_GetFingerImageSize", retVal);
                            GBFIR_DllWrapper.GBFIR_FreeFIR();
                            return;
                        }
                        IntPtr imageBuff = Marshal.AllocHGlobal(imageBuffLen);

                        int imageWidth = 0, imageHeight = 0;
                        // For uncompressed data the BMP branch below reads imageWidth*imageHeight
                        // bytes from this buffer, taking one row of imageWidth bytes at a time.
                        retVal = GBFIR_DllWrapper.GBFIR_GetFingerImage(recIndex, imageBuff, ref imageWidth, ref imageHeight);
                        if (retVal != 0)
                        {
                            ShowError("GBFIR_GetFingerImage", retVal);
                            Marshal.FreeHGlobal(imageBuff);
                            GBFIR_DllWrapper.GBFIR_FreeFIR();
                            return;
                        }
                        this.MessagesListBox.Items.Add("    Image Width = " + imageWidth);
                        this.MessagesListBox.Items.Add("    Image Height = " + imageHeight);

                        // write the image to a file
                        String fileName = Path.GetDirectoryName(fileDialog.FileName) + '/' +
                            Path.GetFileNameWithoutExtension(fileDialog.FileName) + '_' + recIndex;

                        // Code 0 means raw pixels that need a bitmap around them to become a file;
                        // other codes are encoded streams saved as they are. Example name:
                        // C:\data\p.fir-iso, record 2, gives "C:\data/p_2" plus the extension.
                        if (imageCompAlg == 0)
                        {
                            // GDI+ rows are padded to a multiple of four bytes, so the pixels are
                            // copied row by row, one byte each, into the bitmap's own locked rows.
                            using Bitmap image = new Bitmap(imageWidth, imageHeight, PixelFormat.Format8bppIndexed);
                            BitmapData imageData = image.LockBits(new Rectangle(0, 0, imageWidth, imageHeight),
                                ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
                            // The unmanaged pixels are first copied to a managed array, so each
                            // row can be copied into the padded locked bitmap rows.
                            byte[] pixels = new byte[imageBuffLen];
                            Marshal.Copy(imageBuff, pixels, 0, imageBuffLen);
                            for (int row = 0; row < imageHeight; row++)
                                Marshal.Copy(pixels, row * imageWidth, imageData.Scan0 + row * imageData.Stride, imageWidth);
                            image.UnlockBits(imageData);
                            // Palette returns a copy, so each entry i is set to gray (i, i, i) and
                            // the palette is assigned back. A pixel value of 0 then shows black
                            // and 255 shows white.
                            ColorPalette pal = image.Palette;
                            for (int i = 0; i < pal.Entries.Length; i++)
                                pal.Entries[i] = Color.FromArgb(i, i, i);
                            image.Palette = pal;

                            fileName = fileName + ".bmp";
                            image.Save(fileName, ImageFormat.Bmp);
                            this.MessagesListBox.Items.Add("    Image file saved: " + fileName);
                        }
                        else
                        {

                            // Codes 0x03 and 0x05 match those the create handler writes, while
                            // 0x02 and 0x04 only occur when reading. Any other code leaves the
                            // name with no extension.
                            if (imageCompAlg == 0x03)
                            {
                                fileName = fileName + ".jpg";
                            }
                            else if (imageCompAlg == 0x05)
                            {
                                fileName = fileName + ".png";
                            }
                            else if (imageCompAlg == 0x02)
                            {
                                fileName = fileName + ".wsq";
                            }
                            else if (imageCompAlg == 0x04)
                            {
                                fileName = fileName + ".j2k";
                            }
                            // The encoded stream is written byte for byte, with no decoding.
                            byte[] imageBuffMngd = new byte[imageBuffLen];
                            Marshal.Copy(imageBuff, imageBuffMngd, 0, imageBuffLen);
                            File.WriteAllBytes(fileName, imageBuffMngd);
                            this.MessagesListBox.Items.Add("    Image file saved: " + fileName);
                        }
                        // The buffer is freed at the end of each iteration, so only one finger
                        // image is held at a time.
                        Marshal.FreeHGlobal(imageBuff);
                    }
                    // free memory allocated by GBFIR_ReadFIRFromBuffer
                    GBFIR_DllWrapper.GBFIR_FreeFIR();
                }
                else
                {
                    // Reached when the dialog was cancelled or returned no name.
                    this.ShowException("OpenFIRButton_Click", "Cannot open file");
                }
            }
            catch (Exception exc)
            {
                // Exceptions from file reads, marshaling or image saving are reported here in both
                // the dialog and the log.
                this.ShowException("OpenFIRButton_Click", exc.Message);
            }
        }

    }



}
