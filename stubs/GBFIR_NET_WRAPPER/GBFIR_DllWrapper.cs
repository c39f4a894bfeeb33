// Stand-in for the fingerprint record library and its .NET wrapper, which can't be had here,
// written from Form1's calls. It really writes and reads ISO/IEC 19794-4:2005 and
// ANSI/INCITS 381-2004 finger image records (every number big-endian).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GBFIR_NET_WRAPPER
{
    public static class GBFIR_DllWrapper
    {
        public const int GBFIR_STORAGE_ISO = 1;
        public const int GBFIR_STORAGE_ANSI = 2;

        public const int GBFIR_RET_SUCCESS = 0;
        public const int GBFIR_RET_BAD_STORAGE_TYPE = 1;
        public const int GBFIR_RET_NO_CURRENT_FIR = 2;
        public const int GBFIR_RET_BUFFER_TOO_SHORT = 3;
        public const int GBFIR_RET_BAD_FORMAT_ID = 4;
        public const int GBFIR_RET_BAD_RECORD_LENGTH = 5;
        public const int GBFIR_RET_FINGER_RECORD_PAST_END = 6;
        public const int GBFIR_RET_BAD_NUMBER_OF_FINGERS = 7;
        public const int GBFIR_RET_BAD_INDEX = 8;

        private const int ISO_HEADER_LEN = 32;
        private const int ANSI_HEADER_LEN = 36;
        private const int FINGER_HEADER_LEN = 14;
        private static readonly byte[] FormatIdentifierAndVersion = { (byte)'F', (byte)'I', (byte)'R', 0, (byte)'0', (byte)'1', (byte)'0', 0 };

        private class FingerImage
        {
            public byte FingerPosition, CountOfViews, ViewNumber, ImageQuality, ImpressionType;
            public int Width, Height;
            public byte[] Data;
        }

        private class Record
        {
            public int StorageType;
            public ushort ImageAcquisitionLevel, CaptureDeviceID;
            public byte[] CreatorElement = new byte[4];
            public byte ScaleUnits, PixelDepth, ImageCompressionAlgorithm;
            public ushort ScanResolutionH, ScanResolutionV, ImageResolutionH, ImageResolutionV;
            public List<FingerImage> Fingers = new List<FingerImage>();

            public int HeaderLength { get { return StorageType == GBFIR_STORAGE_ANSI ? ANSI_HEADER_LEN : ISO_HEADER_LEN; } }
        }

        // The one current record: set up by GBFIR_CreateFIR or GBFIR_ReadFIRFromBuffer, dropped by GBFIR_FreeFIR.
        private static Record current;

        public static int GBFIR_CreateFIR(int storageType, ushort imageAcquisitionLevel, IntPtr creatorElement,
            ushort captureDeviceID, byte scaleUnits, ushort scanResolutionH, ushort scanResolutionV,
            ushort imageResolutionH, ushort imageResolutionV, byte pixelDepth, byte imageCompressionAlgorithm)
        {
            if (storageType != GBFIR_STORAGE_ISO && storageType != GBFIR_STORAGE_ANSI)
                return GBFIR_RET_BAD_STORAGE_TYPE;
            Record record = new Record();
            record.StorageType = storageType;
            record.ImageAcquisitionLevel = imageAcquisitionLevel;
            if (creatorElement != IntPtr.Zero)
                Marshal.Copy(creatorElement, record.CreatorElement, 0, 4);
            record.CaptureDeviceID = captureDeviceID;
            record.ScaleUnits = scaleUnits;
            record.ScanResolutionH = scanResolutionH;
            record.ScanResolutionV = scanResolutionV;
            record.ImageResolutionH = imageResolutionH;
            record.ImageResolutionV = imageResolutionV;
            record.PixelDepth = pixelDepth;
            record.ImageCompressionAlgorithm = imageCompressionAlgorithm;
            current = record;
            return GBFIR_RET_SUCCESS;
        }

        // The formats have no field for the X/Y offsets, so they are not kept.
        public static int GBFIR_AddImageToFIR(IntPtr imageData, int imageDataLen, int imageWidth, int imageHeight,
            int fingerPosition, int impressionType, int imageQuality, int imageXOffset, int imageYOffset)
        {
            if (current == null)
                return GBFIR_RET_NO_CURRENT_FIR;
            FingerImage finger = new FingerImage();
            finger.FingerPosition = (byte)fingerPosition;
            finger.ImpressionType = (byte)impressionType;
            finger.ImageQuality = (byte)imageQuality;
            finger.Width = imageWidth;
            finger.Height = imageHeight;
            finger.Data = new byte[imageDataLen];
            Marshal.Copy(imageData, finger.Data, 0, imageDataLen);
            // Images of the same finger position are that finger's views, numbered from 1.
            int views = 0;
            foreach (FingerImage view in current.Fingers)
                if (view.FingerPosition == finger.FingerPosition)
                {
                    view.CountOfViews++;
                    views++;
                }
            finger.ViewNumber = finger.CountOfViews = (byte)(views + 1);
            current.Fingers.Add(finger);
            return GBFIR_RET_SUCCESS;
        }

        public static int GBFIR_GetFIRLen()
        {
            return current == null ? 0 : Write(current).Length;
        }

        public static int GBFIR_WriteFIRToBuffer(IntPtr buffer)
        {
            if (current == null)
                return GBFIR_RET_NO_CURRENT_FIR;
            byte[] bytes = Write(current);
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            return GBFIR_RET_SUCCESS;
        }

        public static void GBFIR_FreeFIR()
        {
            current = null;
        }

        public static int GBFIR_ReadFIRFromBuffer(IntPtr buffer, int length, int storageType)
        {
            if (storageType != GBFIR_STORAGE_ISO && storageType != GBFIR_STORAGE_ANSI)
                return GBFIR_RET_BAD_STORAGE_TYPE;
            Record record = new Record();
            record.StorageType = storageType;
            int offset = record.HeaderLength;
            if (length < offset)
                return GBFIR_RET_BUFFER_TOO_SHORT;
            byte[] bytes = new byte[length];
            Marshal.Copy(buffer, bytes, 0, length);
            for (int i = 0; i < FormatIdentifierAndVersion.Length; i++)
                if (bytes[i] != FormatIdentifierAndVersion[i])
                    return GBFIR_RET_BAD_FORMAT_ID;
            if (GetNumber(bytes, 8, 6) != length)
                return GBFIR_RET_BAD_RECORD_LENGTH;

            // An ISO record has no creator element, so it reads as four zero bytes.
            int p = 14;
            if (storageType == GBFIR_STORAGE_ANSI)
            {
                Array.Copy(bytes, p, record.CreatorElement, 0, 4);
                p += 4;
            }
            record.CaptureDeviceID = (ushort)GetNumber(bytes, p, 2);
            record.ImageAcquisitionLevel = (ushort)GetNumber(bytes, p + 2, 2);
            int numberOfFingers = bytes[p + 4];
            record.ScaleUnits = bytes[p + 5];
            record.ScanResolutionH = (ushort)GetNumber(bytes, p + 6, 2);
            record.ScanResolutionV = (ushort)GetNumber(bytes, p + 8, 2);
            record.ImageResolutionH = (ushort)GetNumber(bytes, p + 10, 2);
            record.ImageResolutionV = (ushort)GetNumber(bytes, p + 12, 2);
            record.PixelDepth = bytes[p + 14];
            record.ImageCompressionAlgorithm = bytes[p + 15];

            while (offset < length)
            {
                if (length - offset < FINGER_HEADER_LEN)
                    return GBFIR_RET_FINGER_RECORD_PAST_END;
                long fingerLength = GetNumber(bytes, offset, 4);
                if (fingerLength < FINGER_HEADER_LEN || fingerLength > length - offset)
                    return GBFIR_RET_FINGER_RECORD_PAST_END;
                FingerImage finger = new FingerImage();
                finger.FingerPosition = bytes[offset + 4];
                finger.CountOfViews = bytes[offset + 5];
                finger.ViewNumber = bytes[offset + 6];
                finger.ImageQuality = bytes[offset + 7];
                finger.ImpressionType = bytes[offset + 8];
                finger.Width = (int)GetNumber(bytes, offset + 9, 2);
                finger.Height = (int)GetNumber(bytes, offset + 11, 2);
                finger.Data = new byte[fingerLength - FINGER_HEADER_LEN];
                Array.Copy(bytes, offset + FINGER_HEADER_LEN, finger.Data, 0, finger.Data.Length);
                record.Fingers.Add(finger);
                offset += (int)fingerLength;
            }
            if (record.Fingers.Count != numberOfFingers)
                return GBFIR_RET_BAD_NUMBER_OF_FINGERS;
            current = record;
            return GBFIR_RET_SUCCESS;
        }

        public static int GBFIR_GetFIRHeaderFields(ref ushort imageAcquisitionLevel, IntPtr creatorElement,
            ref ushort captureDeviceID, ref byte scaleUnits, ref ushort scanResolutionH, ref ushort scanResolutionV,
            ref ushort imageResolutionH, ref ushort imageResolutionV, ref byte pixelDepth, ref byte imageCompressionAlgorithm)
        {
            if (current == null)
                return GBFIR_RET_NO_CURRENT_FIR;
            imageAcquisitionLevel = current.ImageAcquisitionLevel;
            Marshal.Copy(current.CreatorElement, 0, creatorElement, 4);
            captureDeviceID = current.CaptureDeviceID;
            scaleUnits = current.ScaleUnits;
            scanResolutionH = current.ScanResolutionH;
            scanResolutionV = current.ScanResolutionV;
            imageResolutionH = current.ImageResolutionH;
            imageResolutionV = current.ImageResolutionV;
            pixelDepth = current.PixelDepth;
            imageCompressionAlgorithm = current.ImageCompressionAlgorithm;
            return GBFIR_RET_SUCCESS;
        }

        public static int GBFIR_GetNumberOfFingers()
        {
            return current == null ? 0 : current.Fingers.Count;
        }

        public static int GBFIR_GetFingerRecordHeaderFields(int index, ref byte countOfViews, ref byte viewNumber,
            ref int imageQuality, ref int fingerPosition, ref int impressionType)
        {
            FingerImage finger;
            int retVal = GetFinger(index, out finger);
            if (retVal != GBFIR_RET_SUCCESS)
                return retVal;
            countOfViews = finger.CountOfViews;
            viewNumber = finger.ViewNumber;
            imageQuality = finger.ImageQuality;
            fingerPosition = finger.FingerPosition;
            impressionType = finger.ImpressionType;
            return GBFIR_RET_SUCCESS;
        }

        public static int GBFIR_GetFingerImageSize(int index, ref int imageSize)
        {
            FingerImage finger;
            int retVal = GetFinger(index, out finger);
            if (retVal != GBFIR_RET_SUCCESS)
                return retVal;
            imageSize = finger.Data.Length;
            return GBFIR_RET_SUCCESS;
        }

        public static int GBFIR_GetFingerImage(int index, IntPtr imageBuffer, ref int imageWidth, ref int imageHeight)
        {
            FingerImage finger;
            int retVal = GetFinger(index, out finger);
            if (retVal != GBFIR_RET_SUCCESS)
                return retVal;
            Marshal.Copy(finger.Data, 0, imageBuffer, finger.Data.Length);
            imageWidth = finger.Width;
            imageHeight = finger.Height;
            return GBFIR_RET_SUCCESS;
        }

        private static int GetFinger(int index, out FingerImage finger)
        {
            finger = null;
            if (current == null)
                return GBFIR_RET_NO_CURRENT_FIR;
            if (index < 0 || index >= current.Fingers.Count)
                return GBFIR_RET_BAD_INDEX;
            finger = current.Fingers[index];
            return GBFIR_RET_SUCCESS;
        }

        private static byte[] Write(Record record)
        {
            int length = record.HeaderLength;
            foreach (FingerImage finger in record.Fingers)
                length += FINGER_HEADER_LEN + finger.Data.Length;
            byte[] bytes = new byte[length];
            Array.Copy(FormatIdentifierAndVersion, bytes, FormatIdentifierAndVersion.Length);
            PutNumber(bytes, 8, 6, length);
            int p = 14;
            if (record.StorageType == GBFIR_STORAGE_ANSI)
            {
                Array.Copy(record.CreatorElement, 0, bytes, p, 4);
                p += 4;
            }
            PutNumber(bytes, p, 2, record.CaptureDeviceID);
            PutNumber(bytes, p + 2, 2, record.ImageAcquisitionLevel);
            bytes[p + 4] = (byte)record.Fingers.Count;
            bytes[p + 5] = record.ScaleUnits;
            PutNumber(bytes, p + 6, 2, record.ScanResolutionH);
            PutNumber(bytes, p + 8, 2, record.ScanResolutionV);
            PutNumber(bytes, p + 10, 2, record.ImageResolutionH);
            PutNumber(bytes, p + 12, 2, record.ImageResolutionV);
            bytes[p + 14] = record.PixelDepth;
            bytes[p + 15] = record.ImageCompressionAlgorithm;
            // Two reserved zero bytes end the header.

            int offset = record.HeaderLength;
            foreach (FingerImage finger in record.Fingers)
            {
                PutNumber(bytes, offset, 4, FINGER_HEADER_LEN + finger.Data.Length);
                bytes[offset + 4] = finger.FingerPosition;
                bytes[offset + 5] = finger.CountOfViews;
                bytes[offset + 6] = finger.ViewNumber;
                bytes[offset + 7] = finger.ImageQuality;
                bytes[offset + 8] = finger.ImpressionType;
                PutNumber(bytes, offset + 9, 2, finger.Width);
                PutNumber(bytes, offset + 11, 2, finger.Height);
                // One reserved zero byte ends the finger header.
                Array.Copy(finger.Data, 0, bytes, offset + FINGER_HEADER_LEN, finger.Data.Length);
                offset += FINGER_HEADER_LEN + finger.Data.Length;
            }
            return bytes;
        }

        private static void PutNumber(byte[] bytes, int offset, int size, long value)
        {
            for (int i = size - 1; i >= 0; i--, value >>= 8)
                bytes[offset + i] = (byte)value;
        }

        private static long GetNumber(byte[] bytes, int offset, int size)
        {
            long value = 0;
            for (int i = 0; i < size; i++)
                value = (value << 8) | bytes[offset + i];
            return value;
        }
    }
}
