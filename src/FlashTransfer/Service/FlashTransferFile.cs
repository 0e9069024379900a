/*
 * Holds a file's bytes together with its transfer state and current page. It cuts the bytes into
 * PageSize slices, both for sending and for comparing against another buffer. PageSize starts at
 * 1024, and only the last page may be shorter.
 */
using HyperBoyCli.FlashTransfer.Model;
using System;
using System.Linq;

namespace HyperBoyCli.FlashTransfer.Service {
    class FlashTransferFile {
        public int PageSize { get; set; }
        public string FilePath { get; }
        public string NameWithoutExtension { get; set; }
        public byte[] FileBytes { get; }
        public int Size => FileBytes.Length;

        public FlashTransferState State { get; set; }

        public int CurrentPage { get; set; }
        public int MaxPage {
            get {
                // Gives the index of the last page. For example, Size 2500 with PageSize 1024
                // gives ceil(2.44) - 1 = 2.
                double result = Math.Ceiling((double)Size / PageSize) - 1;
                return (int)result;
            }
        }

        public FlashTransferFile(string filePath, byte[] fileBytes) {
            FilePath = filePath;
            NameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(filePath);
            FileBytes = fileBytes;
            State = FlashTransferState.WaitingForClear;
            CurrentPage = 0;
            PageSize = 1024;
        }

        public byte[] GetCurrentPageBytes() {
            return GetPageBytes(CurrentPage, FileBytes);
        }

        private byte[] GetPageBytes(int page, byte[] sourceBytes) {
            int currentPageSize = GetCurrentPageSize(page);
            byte[] pageBytes = new byte[currentPageSize];
            int offset = page * PageSize;
            Array.Copy(sourceBytes, offset, pageBytes, 0, currentPageSize);
            return pageBytes;
        }

        /// <summary>
        /// Compares the same byte range in both buffers. transferredFile must be long enough to
        /// cover that page, or Array.Copy throws.
        /// </summary>
        public bool IsDataInPageDifferent(byte[] transferredFile, int page) {
            byte[] sourceData = GetPageBytes(page, FileBytes);
            byte[] transferredData = GetPageBytes(page, transferredFile);
            return !sourceData.SequenceEqual(transferredData);
        }

        private int GetCurrentPageSize(int page) {
            if (page == MaxPage) {
                // The last page holds only the remaining bytes, for example 2500 - 2 * 1024 = 452.
                return Size - (page * PageSize);
            } else {
                return PageSize;
            }
        }
    }
}
