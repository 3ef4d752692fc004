/*
 * Parses a SAS transport stream front to back in 80-byte records: library header, member header,
 * descriptor header, the NAMESTR records, and then the observation rows. Each header stage checks
 * its fixed prefix and throws IOException on a mismatch or short read. Three optional callbacks
 * let a caller inspect the document after the descriptor records and after the NAMESTR records,
 * and receive each observation. Any callback returning false ends reading and returns the partly
 * filled document. Without an observation handler, rows are collected into Observations; the
 * stream must support Seek to skip NAMESTR padding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZALVAVIA.eValidator.Xpt
{
    /// <summary>
    /// XPT file reader class.
    /// </summary>
    public class XptReader
    {
        /// <summary>
        /// Called after the descriptor records and before the NAMESTRs are read; returning false
        /// stops there.
        /// </summary>
        private readonly Func<XptDocument, bool> _metaDataReadHandler;
        /// <summary>
        /// Called once NameStrs is set and before any observation is read, so it can check columns
        /// or write headers.
        /// </summary>
        private readonly Func<XptDocument, bool> _nameStrReadHandler;
        private readonly Func<XptDocument, XptObservation, bool> _observationHandler;

        public XptReader(
            Func<XptDocument, bool> metaDataReadHandler = null,
            Func<XptDocument, bool> nameStrReadHandler = null,
            Func<XptDocument, XptObservation, bool> observationHandler = null)
        {
            _metaDataReadHandler = metaDataReadHandler;
            _nameStrReadHandler = nameStrReadHandler;
            // A null observation handler falls back to storing every row, which keeps all
            // observations of the file in memory.
            _observationHandler = observationHandler ?? StoreObservationInDocument;
        }

        /// <summary>
        /// Reads an XPT file.
        /// </summary>
        /// <param name="stream">XPT file stream.</param>
        /// <returns>Returns <see cref="XptDocument"/> with all gathered information.</returns>
        public XptDocument ReadDocument(Stream stream)
        {
            // Observations starts empty so the default handler can add to it; NameStrs stays null
            // until the NAMESTR stage.
            XptDocument document = new XptDocument() { Observations = new List<XptObservation>() };

            // Every header record is 80 bytes, and this one buffer is reused for all of them.
            int bytesToRead = 80;

            byte[] buffer = new byte[bytesToRead];

            ReadLibraryHeader(stream, document, buffer, bytesToRead);

            // The member header yields the byte size of each NAMESTR record, which is needed later
            // to split them.
            int nameStrLength = ReadMemberHeader(stream, document, buffer, bytesToRead);

            ReadDscrptrHeader(stream, document, buffer, bytesToRead);

            if (_metaDataReadHandler != null)
            {
                if (!_metaDataReadHandler(document))
                {
                    return document;
                }
            }

            ReadNamstrings(stream, document, buffer, bytesToRead, nameStrLength);

            if (_nameStrReadHandler != null)
            {
                if (!_nameStrReadHandler(document))
                {
                    return document;
                }
            }

            // Reached only if neither callback stopped reading; the OBS header must directly
            // follow the padded NAMESTR block.
            ReadObsHeader(stream, buffer, bytesToRead);

            ReadObservations(stream, document);

            return document;
        }

        private void ReadLibraryHeader(Stream stream, XptDocument document, byte[] buffer, int bytesToRead)
        {
            string errorMessage = "Unable to read library header";

            int bytesRead = stream.Read(buffer, 0, bytesToRead);
            string record = Encoding.ASCII.GetString(buffer, 0, bytesRead);
            // The first record must match the fixed library header prefix; the next two records
            // carry version, system and dates at fixed columns.
            if (bytesRead != bytesToRead || !record.StartsWith("HEADER RECORD*******LIBRARY HEADER RECORD!!!!!!!000000000000000000000000000000"))
            {
                throw new IOException(errorMessage);
            }

            // cont
            bytesRead = stream.Read(buffer, 0, bytesToRead);
            if (bytesRead != bytesToRead)
            {
                throw new IOException(errorMessage);
            }

            record = Encoding.ASCII.GetString(buffer, 0, bytesRead);
            // Version sits in columns 24–31 and system in 32–39 of the second record, and the
            // creation date in 64–79; a malformed date throws FormatException rather than
            // IOException.
            document.SasVersion = XptDataConverter.RemoveNullCharacters(record.Substring(24, 8)).Trim();
            document.OperatingSystem = XptDataConverter.RemoveNullCharacters(record.Substring(32, 8)).Trim();
            document.CreationDate = XptDataConverter.ConvertToDateTime(record.Substring(64, 16));

            bytesRead = stream.Read(buffer, 0, bytesToRead);
            if (bytesRead != bytesToRead)
            {
                throw new IOException(errorMessage);
            }

            record = Encoding.ASCII.GetString(buffer, 0, bytesRead);
            // The third record starts with the modification date in the same 16-character form.
            document.ModificationDate = XptDataConverter.ConvertToDateTime(record.Substring(0, 16));
        }

        private int ReadMemberHeader(Stream stream, XptDocument document, byte[] buffer, int bytesToRead)
        {
            int bytesRead = stream.Read(buffer, 0, bytesToRead);
            string record = Encoding.ASCII.GetString(buffer, 0, bytesRead);
            if (bytesRead != bytesToRead || !record.StartsWith("HEADER RECORD*******MEMBER  HEADER RECORD!!!!!!!000000000000000001600000000"))
            {
                throw new IOException("Unable to read member header");
            }

            try
            {
                string trimRecord = record.Trim();
                // The NAMESTR length is the last four characters of the trimmed record, e.g. a
                // record ending in ...000140 gives 140; a non-numeric tail is rethrown as
                // IOException.
                return int.Parse(trimRecord.Substring(trimRecord.Length - 4, 4));
            }
            catch (Exception exception)
            {
                throw new IOException("Unable to read member header", exception);
            }
        }

        private void ReadDscrptrHeader(Stream stream, XptDocument document, byte[] buffer, int bytesToRead)
        {
            string errorMessage = "Unable to read descrptr header";

            int bytesRead = stream.Read(buffer, 0, bytesToRead);
            if (bytesRead != bytesToRead || !Encoding.ASCII.GetString(buffer, 0, bytesRead).StartsWith("HEADER RECORD*******DSCRPTR HEADER RECORD!!!!!!!000000000000000000000000000000"))
            {
                throw new IOException(errorMessage);
            }

            // cont
            bytesRead = stream.Read(buffer, 0, bytesToRead);
            if (bytesRead != bytesToRead)
            {
                throw new IOException(errorMessage);
            }

            string record = Encoding.ASCII.GetString(buffer, 0, bytesRead);
            document.DataSetName = record.Substring(8, 8).Trim();
            // Only the exact text SASDATA in columns 16–23 sets IsDataSetCreated.
            document.IsDataSetCreated = record.Substring(16, 8).Trim().Equals("SASDATA");

            //cont
            bytesRead = stream.Read(buffer, 0, bytesToRead);
            if (bytesRead != bytesToRead)
            {
                throw new IOException(errorMessage);
            }

            record = Encoding.ASCII.GetString(buffer, 0, bytesRead);
            // The label is read from columns 32–71 and the type from columns 72–79 of the third
            // record.
            document.DataSetLabel = record.Substring(32, 40).Trim();
            document.DataSetType = record.Substring(72, 8).Trim();
        }

        private void ReadNamstrings(Stream stream, XptDocument document, byte[] buffer, int bytesToRead, int nameStrLength)
        {
            string errorMessage = "Unable to read namstr header";

            int bytesRead = stream.Read(buffer, 0, bytesToRead);
            string record = Encoding.ASCII.GetString(buffer, 0, bytesRead);
            if (bytesRead != bytesToRead || !record.StartsWith("HEADER RECORD*******NAMESTR HEADER RECORD!!!!!!!000000"))
            {
                throw new IOException(errorMessage);
            }

            // The record count is the four characters right after the matched prefix, columns
            // 54–57; e.g. 0003 gives three NAMESTRs.
            int numberOfRecords = int.Parse(record.Substring(54, 4));

            var nameStrs = new List<XptNameStr>(numberOfRecords);
            // One buffer serves every NAMESTR, since the XptNameStr constructor copies all fields
            // out at once.
            byte[] byteNameStr = new byte[nameStrLength];
            for (int x = 0; x < numberOfRecords; x++)
            {
                bytesRead = stream.Read(byteNameStr, 0, nameStrLength);
                if (bytesRead != nameStrLength)
                {
                    throw new IOException("Found incomplete NameStr");
                }

                nameStrs.Add(new XptNameStr(byteNameStr));
            }

            // NAMESTRs are padded to an 80-byte boundary; e.g. 3 records of 140 bytes take 420
            // bytes, 420 % 80 = 20, so 60 bytes are skipped. An exact multiple gives 80, which
            // means no padding.
            int nextHeaderOffset = 80 - ((nameStrLength * numberOfRecords) % 80);
            if (nextHeaderOffset < 80)
            {
                stream.Seek(nextHeaderOffset, SeekOrigin.Current);
            }

            document.NameStrs = nameStrs;
        }

        private void ReadObsHeader(Stream stream, byte[] buffer, int bytesToRead)
        {
            string errorMessage = "Unable to read observations header";
            int bytesRead = stream.Read(buffer, 0, bytesToRead);
            string record = Encoding.ASCII.GetString(buffer, 0, bytesRead);
            if (bytesRead != bytesToRead || !record.StartsWith("HEADER RECORD*******OBS     HEADER RECORD!!!!!!!000000000000000000000000000000"))
            {
                throw new IOException(errorMessage);
            }
        }

        private void ReadObservations(Stream stream, XptDocument document)
        {
            // Row length is the sum of all variable lengths, e.g. lengths 8, 8 and 20 give 36-byte
            // rows read back to back.
            int lengthOfObservationInBytes = 0;
            document.NameStrs.ForEach(nameSt => lengthOfObservationInBytes += nameSt.Length);
            byte[] byteObservation = new byte[lengthOfObservationInBytes];

            // Stops at the first short read or when the handler returns false; rows of blanks only
            // are the padding to the last 80-byte record and are skipped.
            while (stream.Read(byteObservation, 0, lengthOfObservationInBytes) == lengthOfObservationInBytes && (Array.TrueForAll(byteObservation, b => b == 0x20) || _observationHandler(document, new XptObservation(byteObservation, document.NameStrs))))
            {
            }
        }

        /// <summary>
        /// Default observation handler; returning true keeps the reader going to the end of the
        /// stream.
        /// </summary>
        private bool StoreObservationInDocument(XptDocument document, XptObservation observation)
        {
            document.Observations.Add(observation);
            return true;
        }
    }
}
