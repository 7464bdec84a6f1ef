/*
 * Saves the current diagram document in one of two ways. SaveDoc builds a general-scheme
 * Substation, lets the document prepare itself through ProceedBeforeSave, stores the document XML
 * in that Substation and sends it through a DbWriter. When updateModel is true, generator objects
 * first emit their nodes into the same writer. SaveDocForCheckpoint prepares the document the same
 * way and writes its XML to a checkpoint file under the replica path.
 */
using System;
using System.IO;
using System.Linq;
using Northwoods.Go;
using Northwoods.Go.Xml;
using AppNs.Model;
using AppNs.Model.DocObjects;

namespace AppNs.Io
{
	public class Saver : IDisposable
	{
		private readonly AppInfrastructure _infr;
		private Doc _doc;
		private Substation _substation;

		public Saver()
		{
			_infr = AppInfrastructure.Instance;
		}

		public void Dispose()
		{
		}

		public void SaveDoc(bool updateModel, int xmlDocVersion, DateTime timestamp)
		{
			_doc = _infr.GetDoc();
			_substation = new Substation { SchemeId = AppConsts.GeneralSchemeId, Name = _doc.SchemeName };
			_substation.CompleteId();
			_substation.CompleteClassInfo(_infr);
			// This runs before serialization, so the XML stored in Xml below reflects the prepared
			// document.
			_doc.ProceedBeforeSave(this);
			_substation.Xml = DocXmlWriter.ToXmlString(_doc, xmlDocVersion, timestamp);
			using (var writer = new DbWriter(DbWriterTarget.GeneralScheme, updateModel))
			{
				if (updateModel)
				{
					// Node-layer objects emit first, then links, then united links, all into this
					// writer and all before the scheme model update below.
					foreach (ICimObjectsGenerator node in _doc.DefaultLayer.OfType<ICimObjectsGenerator>())
						node.GenerateNodes(writer, _substation);
					foreach (ICimObjectsGenerator link in _doc.LinksLayer.OfType<ICimObjectsGenerator>())
						link.GenerateNodes(writer, _substation);
					foreach (ICimObjectsGenerator unitedLink in _doc.UnitedLinkCollection.OfType<ICimObjectsGenerator>())
						unitedLink.GenerateNodes(writer, _substation);
				}
				writer.DbUpdateSchemeModel(_substation, timestamp);
			}
		}

		public void SaveDocForCheckpoint(CheckpointInfo checkpoint)
		{
			_doc = _infr.GetDoc();
			_doc.ProceedBeforeSave(this);
			WriteFile(Path.Combine(_infr.GetReplicaTmsPath(), Utils.GetCheckpointFileName(checkpoint)));
		}

		private void WriteFile(string filePath)
		{
			DocXmlWriter.WriteFile(_doc, filePath);
		}
	}
}
