/*
 * Turns SAS transport (XPT) data into XML, either by streaming it from a source stream through
 * XptReader callbacks or by writing an XptDocument already held in memory. Both paths produce the
 * same layout: a root element holding Metadata, NameStrs and Observations, where each Observation
 * has one child per namestr, named after it. In the streaming path XptXmlConversionJob opens the
 * document and root in its constructor and the reader feeds its three callbacks. FinishXml then
 * closes what remains open, so it must run after ReadDocument and before the writer is disposed.
 */
using System;
using System.IO;
using System.Xml;

namespace ZALVAVIA.eValidator.Xpt
{
	public static class XptXmlWriter
	{
		#region Public Properties
		public const string XmlTagRoot = "XptDocument";
		public const string XmlTagObservations = "Observations";
		#endregion

		public static void ConvertToXml(Stream sourceStream, Stream targetStream, bool onlyMetaData)
		{
			using (var writer = XmlWriter.Create(targetStream))
			{
				var conversionJob = new XptXmlConversionJob(writer, onlyMetaData);
				// The job's three methods become the reader's callbacks, and all of them write to
				// the one XmlWriter the job holds.
				var reader = new XptReader(conversionJob.WriteMetadata, conversionJob.WriteNameStrs, conversionJob.WriteObservation);
				reader.ReadDocument(sourceStream);
				// Closes the Observations element that WriteNameStrs opened, then the root, before
				// the using block disposes the writer.
				conversionJob.FinishXml();
			}
		}

		public static void WriteToXml(XptDocument xptDocument, Stream targetStream)
		{
			using (var writer = XmlWriter.Create(targetStream))
			{
				writer.WriteStartDocument();
				writer.WriteStartElement(XmlTagRoot);
				WriteMetaData(xptDocument, writer);
				WriteNameStrs(xptDocument, writer);
				WriteObservations(xptDocument, writer);
				writer.WriteEndElement();
				writer.WriteEndDocument();
			}
		}

		internal static void WriteMetaData(XptDocument xptDocument, XmlWriter writer)
		{
			writer.WriteStartElement("Metadata");
			writer.WriteElementString("SasVersion", xptDocument.SasVersion);
			writer.WriteElementString("OperatingSystem", xptDocument.OperatingSystem);
			// Both dates use the pattern ddMMMyy:HH:mm:ss, whose month abbreviation comes from the
			// current culture.
			writer.WriteElementString("CreationDate", xptDocument.CreationDate.ToString("ddMMMyy:HH:mm:ss"));
			writer.WriteElementString("ModificationDate", xptDocument.ModificationDate.ToString("ddMMMyy:HH:mm:ss"));
			// bool.ToString writes True or False.
			writer.WriteElementString("IsDataSetCreated", xptDocument.IsDataSetCreated.ToString());
			writer.WriteElementString("DataSetName", xptDocument.DataSetName);
			writer.WriteElementString("DataSetLabel", xptDocument.DataSetLabel);
			writer.WriteElementString("DataSetType", xptDocument.DataSetType);
			writer.WriteEndElement();
		}

		internal static void WriteNameStrs(XptDocument xptDocument, XmlWriter writer)
		{
			writer.WriteStartElement("NameStrs");
			foreach (var nameStr in xptDocument.NameStrs)
			{
				writer.WriteStartElement("NameStr");
				writer.WriteElementString("Type", nameStr.Type.ToString());
				writer.WriteElementString("HashOfName", nameStr.HashOfName.ToString());
				writer.WriteElementString("Length", nameStr.Length.ToString());
				writer.WriteElementString("Index", nameStr.Index.ToString());
				writer.WriteElementString("Name", nameStr.Name);
				writer.WriteElementString("Label", nameStr.Label);
				writer.WriteElementString("Format", nameStr.Format);
				writer.WriteElementString("FormatFieldLength", nameStr.FormatFieldLength.ToString());
				writer.WriteElementString("FormatNumberOfDecimals", nameStr.FormatNumberOfDecimals.ToString());
				writer.WriteElementString("FormatJustification", nameStr.FormatJustification.ToString());
				writer.WriteElementString("InputFormat", nameStr.InputFormat);
				writer.WriteElementString("InputFormatLength", nameStr.InputFormatLength.ToString());
				writer.WriteElementString("InputFormatDecimals", nameStr.InputFormatDecimals.ToString());
				writer.WriteElementString("Position", nameStr.Position.ToString());
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		static void WriteObservations(XptDocument xptDocument, XmlWriter writer)
		{
			writer.WriteStartElement(XmlTagObservations);
			foreach (var xptObservation in xptDocument.Observations)
			{
				WriteObservation(xptDocument, writer, xptObservation);
			}
			writer.WriteEndElement();
		}

		internal static void WriteObservation(XptDocument xptDocument, XmlWriter writer, XptObservation xptObservation)
		{
			writer.WriteStartElement("Observation");
			// Children follow the order of NameStrs, and each value is looked up by its namestr. A
			// namestr name that is not a valid XML name makes the writer throw.
			foreach (var nameStr in xptDocument.NameStrs)
			{
				writer.WriteElementString(nameStr.Name, xptObservation.Values[nameStr].ToString());
			}
			writer.WriteEndElement();
		}
	}

	/// <summary>
	/// Holds the shared writer for a streamed conversion. Its methods must run in the order
	/// constructor, WriteMetadata, WriteNameStrs, any WriteObservation calls, FinishXml, so that
	/// the elements stay nested.
	/// </summary>
	internal class XptXmlConversionJob
	{
		readonly XmlWriter _writer;
		readonly bool _onlyMetaData;

		internal XptXmlConversionJob(XmlWriter writer, bool onlyMetaData)
		{
			_writer = writer;
			_onlyMetaData = onlyMetaData;
			_writer.WriteStartDocument();
			_writer.WriteStartElement(XptXmlWriter.XmlTagRoot);
		}

		internal bool WriteMetadata(XptDocument document)
		{
			XptXmlWriter.WriteMetaData(document, _writer);
			return true;
		}

		internal bool WriteNameStrs(XptDocument document)
		{
			XptXmlWriter.WriteNameStrs(document, _writer);
			// This element is left open so that observations land inside it. FinishXml closes it,
			// so an empty Observations element also appears when only metadata is wanted.
			_writer.WriteStartElement(XptXmlWriter.XmlTagObservations);
			// Returns false when only metadata was requested.
			return !_onlyMetaData;
		}

		internal bool WriteObservation(XptDocument document, XptObservation observation)
		{
			XptXmlWriter.WriteObservation(document, _writer, observation);
			return true;
		}

		public void FinishXml()
		{
			// The first end closes Observations, and the second closes the root started in the
			// constructor.
			_writer.WriteEndElement();
			_writer.WriteEndElement();
			_writer.WriteEndDocument();
		}
	}
}
