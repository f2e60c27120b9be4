/*
 * Builds a drawing of a rebar element's bent shape as a VectorDraw block. It finds or clones the
 * element's polyline and may swap it for a matching library shape polyline. It then rotates it,
 * scales it into a box, adds one dimension text per side and moves everything into a named block.
 * Side lengths come from the "SideLengths" XProp or from measured vertex distances, in
 * left-to-right vertex order. GetPolylineFromBlock, GetSegmentLengths and GetSidesWithParameters
 * all rely on that shared order. Dimension texts point back to their polyline through ParentFigId,
 * which ClearFigure uses to remove them before redrawing.
 */
using bririzoLib;
using bririzoLibrary;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using ILVSLib;
using VectorDraw.Professional.Constants;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdPrimaries;
using VectorDraw.Geometry;
using VectorDraw.Professional.Components;
using VectorDraw.Professional.vdObjects;
using bririzoServices;
using ILStandardLIB;

namespace quabeTro
{
	public static class REShapeUtils
	{
		/// <summary>
		/// Returns the first figure on the measurement layer whose MREFigType XProp is "1"
		/// (case-insensitive) and whose MREId matches. Returns null when no entity references the
		/// layer or none match.
		/// </summary>
		public static vdFigure GetRebarElmntFig(vdDocument doc, string msrmntId, string mreId)
		{
			vdLayer msrmntLayer = doc.GetLayerOnXProp("MSRMNTGID", msrmntId);
			vdEntities ents = msrmntLayer.GetReferenceObjects();
			if (ents == null || ents.Count == 0)
				return null;
			foreach (vdFigure fig in ents)
			{
				if (string.Compare(fig.GetXPropStr("MREFigType"), 1.ToString(), true) == 0
					&& fig.GetXPropStr("MREId") == mreId)
					return fig;
			}
			return null;
		}

		/// <summary>
		/// Looks up the library block by name, first with libShapeId and then with tblLibShapeId.
		/// If neither is in the drawing, it searches the library Shapes table in the same order and
		/// loads the block through GetLibShapeBlock, so later calls find it by name. The returned
		/// insert is a temporary entity at the origin in model space, and the caller deletes it.
		/// </summary>
		private static vdInsert GetLibShape(vdDocument drawingDoc, Guid libShapeId, Guid tblLibShapeId)
		{
			vdBlock libShapeBlock =
				drawingDoc.Blocks.FindName(LibShape.LibShpLeading + libShapeId);
			if (libShapeBlock == null)
				libShapeBlock = drawingDoc.Blocks.FindName(LibShape.LibShpLeading + tblLibShapeId);
			vdInsert libInsert;
			if (libShapeBlock == null)
			{
				Guid shpId = libShapeId;
				var rw = BririzoAppServices.Lib.Shapes.Select(string.Format("ShpId = '{0}'",  shpId));
				if (rw.Length == 0)
				{
					shpId = tblLibShapeId;
					rw = BririzoAppServices.Lib.Shapes.Select(string.Format("ShpId = '{0}'",  shpId));
				}
				// Only a single matching row is used; zero rows leave the block null, so the
				// method returns null.
				if (rw.Length == 1)
					libShapeBlock = GetLibShapeBlock(drawingDoc, null, LibShape.LibShpLeading + rw[0]["ShpId"].ToString(),
							rw[0], false);
			}
			if (libShapeBlock == null)
				return null;
			libInsert = new vdInsert();
			libInsert.SetUnRegisterDocument(drawingDoc);
			libInsert.setDocumentDefaults();
			libInsert.Block = libShapeBlock;
			libInsert.InsertionPoint = new gPoint(0.0, 0.0, 0.0);
			drawingDoc.Model.Entities.AddItem(libInsert);
			return libInsert;
		}

		/// <summary>
		/// Takes the polyline from fig and computes its side lengths. If a library shape with the
		/// same vertex count exists, its polyline replaces pl and its parameter flags multiply the
		/// lengths. Sides multiplied by 0 are then skipped by DrawFigureDimensions. For example,
		/// lengths {1.2, 0.5, 1.2} with flags {1, 0, 1} give {1.2, 0, 1.2}, so the middle side gets
		/// no text. The result is the block itself when returnBlock is true, otherwise a new insert
		/// of it.
		/// </summary>
		public static object GetRebarElmntFigBlock(IProjectDomainExt proj, Guid mreId, vdFigure fig,
			Guid libShapeId, Guid tblLibShapeId, string shpBlockName, int rotation,
			vdLayer lr = null, bool returnBlock = false, double dimHeight = 0, bool showDomensions = true, Boolean useColors = false,
			Color shapeColor = default(Color), Color dimColor = default(Color), Box bx = null)
		{
			if (fig == null)
				return null;
			vdDocument drawingDoc = fig.Document;
			vdPolyline pl = null;
			double[] sideLengths;
			vdInsert libInsert = null;
			vdEntities ents;
			vdBlock itemBlock;
			double width, height;
			vdInsert newIns;
			if (fig is vdInsert)
				pl = GetPolylineFromBlock(fig as vdInsert);
			else
			{
				// The clone keeps only its SideLengths XProp, which GetSegmentLengths reads below.
				pl = ((vdPrimary)fig).Clone(drawingDoc) as vdPolyline;
				pl.LineWeight = VdConstLineWeight.vdLnWt015;
				string sideLengths1 = pl.GetXPropStr("SideLengths");
				pl.XProperties.RemoveAll();
				pl.SetXProp("SideLengths", sideLengths1);
				drawingDoc.ActiveLayOut.Entities.Add(pl);
			}
			if (pl == null)
				return null;
			// Lengths are rounded to the sheet's decimal count. GetSegmentLengths may also reverse
			// pl or change a closed pl to open.
			sideLengths = GetSegmentLengths(pl, drawingDoc.DrawingPropsOfSheet(proj).DecimalsNo);
			libInsert = GetLibShape(drawingDoc, libShapeId, tblLibShapeId);
			if (libInsert != null)
			{
				vdPolyline pl1 = GetPolylineFromBlock(libInsert);
				if (pl1 != null)
				{
					// Equal vertex counts keep side index k aligned between the measured lengths
					// and the library flags; otherwise the library copy is discarded.
					if (pl.VertexList.Count == pl1.VertexList.Count)
					{
						pl.Delete();
						pl = pl1;
						int[] parms = GetSidesWithParameters(libInsert.Block);
						for (int k = 0; k < parms.Length; k++)
							sideLengths[k] *= parms[k];
					}
					else
						pl1.Delete();
				}
				// The temporary insert from GetLibShape is deleted and erased items are purged.
				libInsert.Delete();
				drawingDoc.ClearEraseItems();
			}
			if (rotation != 0)
				drawingDoc.CommandAction.CmdRotate(pl, pl.BoundingBox.MidPoint, -Globals.DegreesToRadians(rotation));
			// FitFigureInBox returns a new exploded entity, so pl must be reassigned here.
			pl = FitFigureInBox(pl, bx) as vdPolyline;
            if (useColors)
            {
                pl.PenColor = new vdColor(shapeColor);
                pl.Update();
            }
            if (lr != null)
				pl.Layer = lr;
			// An unregistered collection gathers the polyline and its dimension texts so that
			// AddBlock can move them all into the block.
			ents = new vdEntities();
			ents.SetUnRegisterDocument(pl.Document);
			ents.AddItem(pl);
			if (showDomensions)
				DrawFigureDimensions(ents, proj, mreId, pl, sideLengths,  dimHeight, useColors, dimColor);
			itemBlock = AddBlock(shpBlockName, ents);
			width = 0.0;
			height = 0.0;
			// GetRectDimensions gives the default shape size unless the drawn extent reaches
			// either default dimension. The result is stored in BlockRect with a fixed
			// ScaleAdjustment of 0.9.
			GetRectDimensions(ents.GetBoundingBox(true, true), ref width, ref height);
			itemBlock.SetXProp("BlockRect", ("W=" + width + ";H=" + height + ";ScaleAdjustment=" + 0.9).Num2Calc());
			if (returnBlock)
				return itemBlock;
			else
			{
				newIns = drawingDoc.AddInsert(shpBlockName, (gPoint)null);
				return newIns;
			}
		}

		/// <summary>
		/// Moves the figure so its lower-left corner is at the origin and wraps it in a temporary
		/// block and insert. The insert is scaled uniformly to fit width by height, then exploded
		/// back into a single entity. Without a box the target is 95% of the default size. With
		/// defaults of 3.2 by 0.72 the target is 3.04 by 0.684, and a 6 by 1 figure gives ratios of
		/// 1.974 and 1.462. The larger ratio sets the scale to 0.507, so the figure becomes 3.04 by
		/// about 0.507. Smaller figures are enlarged the same way.
		/// </summary>
		private static vdFigure FitFigureInBox(vdFigure fig, Box bx)
		{
			vdDocument doc = fig.Document;
			vdLayer lr = fig.Layer;
			// A frozen layer is thawed while the figure is moved and exploded, and the finally
			// block refreezes it.
			bool origFrozen = lr.IsFrozen();
			try
			{
				if (origFrozen)
					lr.SetFrozen(false, false, false);
				double width = 0.0;
				double height = 0.0;
				if (bx == null)
				{
					GetRectDimensions(null, ref width, ref height);
					width *= 0.95;
					height *= 0.95;
				}
				else
				{
					width = bx.Width;
					height = bx.Height;
				}
				doc.CommandAction.CmdMove(fig, new gPoint(fig.BoundingBox.Left, fig.BoundingBox.Bottom, 0.0), new gPoint(0.0, 0.0, 0.0));
				vdBlock blk = doc.Blocks.Add("temp");
				doc.ActiveLayOut.Entities.RemoveItem(fig);
				blk.Entities.AddItem(fig);
				blk.Origin = new gPoint(0.0, 0.0, 0.0);
				blk.Update();
				vdInsert ins = new vdInsert();
				ins.SetUnRegisterDocument(doc);
				ins.setDocumentDefaults();
				ins.Block = blk;
				ins.InsertionPoint = new gPoint(0.0, 0.0, 0.0);
				doc.Model.Entities.AddItem(ins);
				Box rect = new Box(new gPoint(0, 0),
					new gPoint(ins.BoundingBox.Width, ins.BoundingBox.Height));
				// Left and Bottom are zero by construction, so scaling is skipped only when both
				// width and height are zero, which avoids dividing zero by zero. A flat bar with
				// zero height still scales by its width ratio.
				if (!(rect.Left.IsZero() && rect.Bottom.IsZero() && rect.Right.IsZero()) || !rect.Top.IsZero())
				{
					double rectWidth = rect.Width / width;
					double rectHeight = rect.Height / height;
					ins.Xscale = 1 / Math.Max(rectWidth, rectHeight);
					ins.Yscale = ins.Xscale;
					ins.Update();
				}
				vdEntities ents = ins.Explode();
				// The temporary block holds only fig, so the first exploded entity is its scaled
				// copy.
				fig = ents[0];
				fig.setDocumentDefaults();
				doc.ActiveLayOut.Entities.AddItem(fig);
				ins.Delete();
				doc.Blocks.RemoveItem(blk);
				doc.ClearEraseItems();
			}
			finally
			{
				if (origFrozen)
					lr.SetFrozen(true, true, false);

			}
			return fig;
		}

		/// <summary>
		/// Moves each entity out of the active layout into a new block named blkName with its
		/// origin at 0,0,0.
		/// </summary>
		private static vdBlock AddBlock(string blkName, vdEntities ents)
		{
			vdDocument drawingDoc = ents.Document;
			vdBlock itemBlock = drawingDoc.Blocks.Add(blkName);
			itemBlock.Origin = new gPoint(0.0, 0.0, 0.0);
			foreach (vdFigure ent in ents)
			{
				drawingDoc.ActiveLayOut.Entities.RemoveItem(ent);
				itemBlock.Entities.Add(ent);
			}
			itemBlock.Update();
			return itemBlock;
		}

		/// <summary>
		/// Starts from the app settings shape size, using 3.2 and 0.72 when a setting is zero. A
		/// box replaces both values when either of its sides reaches the default. For example, a
		/// 2.0 by 1.0 box gives 2.0 by 1.0, because its height of 1.0 is at least 0.72.
		/// </summary>
		private static void GetRectDimensions(Box bx, ref double w, ref double h)
		{
			w = ilAppSettings.AppSettings.ShapeWidth;
			w = w.IsZero() ? 3.2 : w;
			h = ilAppSettings.AppSettings.ShapeHeight;
			h = h.IsZero() ? 0.72 : h;
			if (bx == null) return;
			if (bx.Width >= w || bx.Height >= h)
			{
				w = bx.Width;
				h = bx.Height;
			}
		}

		/// <summary>
		/// First deletes earlier texts whose ParentFigId points to pl, keeping pl itself. It then
		/// adds a bottom-centred text at the midpoint of each side with a nonzero length, rotated
		/// along the side. sideLengths is indexed by segment, so it needs at least vertex count
		/// minus one entries. Modify events are suppressed during the loop and restored in finally.
		/// </summary>
		public static void DrawFigureDimensions(vdEntities ents, IProjectDomainExt proj, Guid mreId, vdPolyline pl, 
			double[] sideLengths, double dimHeight, Boolean useColor, Color dimColor)
		{
			// Without a collection from the caller, a local one is built and the texts stay only
			// in the active layout.
			if (ents == null)
			{
				ents = new vdEntities();
				ents.SetUnRegisterDocument(pl.Document);
				ents.AddItem(pl);
			}
			ClearFigure(pl, false);
			try
            {
                pl.Document.FreezeModifyEvents.Push(true);
				// Uses dimHeight when given; otherwise converts the metre-based setting to drawing
				// units and rounds it to 6 decimals.
				double dimTxtHeight = dimHeight.IsZero() ?
					Math.Round(ilAppSettings.AppSettings.RebarElmntDimTextHeight *
					BririzoAppServices.Lib.UnitAliases.UnitToUnitCoef( "m", pl.Document.DrngUnit(proj)), 6) : dimHeight;
				double drwUnitToMeter = BririzoAppServices.Lib.UnitAliases.UnitToUnitCoef(pl.Document.DrngUnit(proj), "m");
				Matrix matrix = pl.ECSMatrix.GetInvertion();
				for (int k = 0; k < pl.VertexList.Count - 1; k++)
				{
					Vertex v1 = pl.VertexList[k];
					Vertex v2 = pl.VertexList[k + 1];
					double sideLength = sideLengths[k];
					if (!sideLength.IsZero())
					{
						gPoint point = null;
						double rotation = alcDrawingExt.GetMidPosition(v1, v2,
							ref point, true,pl.IsClockwise(), matrix);
						vdText text = new vdText();
						text.SetUnRegisterDocument(pl.Document);
						text.setDocumentDefaults();
						text.Layer = pl.Layer;
						text.HorJustify = VdConstHorJust.vdTextAlignCenter;
						text.VerJustify = VdConstVerJust.vdTextAlignBottom;
						text.Rotation = rotation;
                        if (useColor)
                            text.PenColor = new vdColor(dimColor);
                        text.InsertionPoint = new gPoint(point);
						text.TextString = sideLength.ToString().Num2View();
						text.Height = dimTxtHeight;
						// Sides drawn shorter than 0.3 m get 65% of the text height, so a height
						// of 0.1 becomes 0.065.
						if (v1.Distance2D(v2) * drwUnitToMeter < 0.3)
							text.Height = Math.Round(dimTxtHeight * 65 / 100, 6);
						text.SetXProp("MREId", mreId);
						// ParentFigId links the text to pl, which is how ClearFigure finds it
						// later.
						MsrmntXProps.SetMsrmntXProp(text, MsrmntXPropsEnum.ParentFigId, pl.LrFigId());
						pl.Document.ActiveLayOut.Entities.Add(text);
						text.UpdateEx();
						ents.AddItem(text);
					}
				}
			}
			finally
			{
				pl.Document.FreezeModifyEvents.Pop();
			}
		}

		/// <summary>
		/// Merges the insert into a new document with undo and actions suspended, then applies
		/// AllEntitiesToGray. It deletes the original insert and its block from the source document
		/// and returns the new document's first layout entity as an insert.
		/// </summary>
		public static vdInsert MoveToDoc(vdInsert ins)
		{
			vdDocument doc = new vdDocumentComponent().Document;
			doc.UndoHistory.PushEnable(false);
			doc.ClearAll();
			doc.FreezeActions = true;
			vdSelection selection = new vdSelection("temp");
			selection.SetUnRegisterDocument(doc);
			selection.Add(ins);
			doc.MergeSelection(selection);
			doc.EnsureDefaults();
			doc.FreezeActions = false;
			doc.UndoHistory.PopEnable();
			doc.AllEntitiesToGray(Color.Black, Color.White, true);
			vdDocument oldDoc = ins.Document;
			vdBlock block = ins.Block;
			ins.Delete();
			block.Delete();
			oldDoc.ClearEraseItems();
			return doc.ActiveLayOut.Entities[0] as vdInsert;
		}
		
		/// <summary>
		/// Reuses a block of that name unless isInstanceShape is true, in which case a new block is
		/// always built. Without libShpDoc, the shape document is loaded from the row's ShpFigure
		/// bytes. The shape's entities are shifted so their bounding-box lower-left corner sits at
		/// the origin, which also changes a libShpDoc passed in. The DocRelationships XProp is
		/// copied when it is non-empty, and instance shapes lose their first vdRect.
		/// </summary>
		public static vdBlock GetLibShapeBlock(vdDocument drawingDoc, vdDocument libShpDoc, string libShpCode, DataRow dr, bool isInstanceShape)
		{
			string blockName = libShpCode;
			vdBlock libShapeBlock = !isInstanceShape ? drawingDoc.Blocks.FindName(blockName) : null;
			if (libShapeBlock == null)
			{
				vdDocumentComponent libShpComponent = null;
				if (libShpDoc == null)
				{
					MemoryStream ms = new MemoryStream((byte[])dr["ShpFigure"]);
					ms.Position = 0;
					libShpComponent = new vdDocumentComponent();
					libShpDoc = libShpComponent.Document;
					libShpDoc.LoadFromMemory(ms, true);
				}

				Box shapeBx = libShpDoc.ActiveLayOut.Entities.GetBoundingBox(false, true);
				gPoint shapePt = new gPoint(shapeBx.Left, shapeBx.Bottom, 0);
				Matrix matrix = new Matrix();
				matrix.TranslateMatrix(-shapePt.x, -shapePt.y, -shapePt.z);
				libShpDoc.ActiveLayOut.Entities.Transformby(matrix);

				libShapeBlock = drawingDoc.Blocks.AddFromDocument(blockName, libShpDoc, true);
				libShapeBlock.Origin = new gPoint(0, 0, 0);
				if (libShpDoc.GetXPropStr(DocRelationships.XpropDocRelationships) != "")
					libShapeBlock.SetXProp(DocRelationships.XpropDocRelationships,
					libShpDoc.GetXPropStr(DocRelationships.XpropDocRelationships));
				if (isInstanceShape)
				{
					foreach (vdFigure fig in libShapeBlock.Entities)
						if (fig is vdRect)
						{
							fig.Delete();
							break;
						}
				}
				libShapeBlock.Update();
				// The component made here for the row's figure is released once its block is copied.
				if (libShpComponent != null)
					libShpComponent.Dispose();
			}
			return libShapeBlock;
		}

		/// <summary>
		/// Equal first and last x counts as left to right.
		/// </summary>
		private static bool IsLeft2Right(vdPolyline pl)
		{
			return pl.VertexList[0].x <= pl.VertexList[pl.VertexList.Count - 1].x;
		}

		/// <summary>
		/// Explodes an unscaled clone of the insert and keeps the first polyline, oriented left to
		/// right and added to the active layout. The other exploded entities are not added, and the
		/// result is null when there is no polyline.
		/// </summary>
		public static vdPolyline GetPolylineFromBlock(vdInsert sourceIns)
		{
			if (sourceIns == null)
				return null;
			vdInsert targetIns = ((vdPrimary)sourceIns).Clone(sourceIns.Document) as vdInsert;
			targetIns.Xscale = 1;
			targetIns.Yscale = 1;
			vdEntities ents = targetIns.Explode();
			vdPolyline pl = null;
			foreach (vdFigure fig in ents)
			{
				if (fig is vdPolyline)
				{
					pl = fig as vdPolyline;
					if (!IsLeft2Right(pl))
						pl.ReversePolylineVertexes();
					sourceIns.Document.ActiveLayOut.Entities.Add(fig);
					break;
				}
			}
			return pl;
		}

		/// <summary>
		/// Changes a closed polyline to open and orients it left to right. It then fills one length
		/// per side from the ";"-separated SideLengths XProp, in order. Missing entries stay 0, so
		/// "1.2;0.5" on three sides gives {1.2, 0.5, 0}. Without that XProp, lengths are measured
		/// and rounded to decimalsNo.
		/// </summary>
		public static double[] GetSegmentLengths(vdPolyline pl, int decimalsNo)
		{
			if (pl == null)
				return null;
			if (!IsLeft2Right(pl))
				pl.ReversePolylineVertexes();
			int noOfSides = GetNoOfSides(pl);
			if (noOfSides == 0)
				return null;
			double[] sideLengths = new double[noOfSides];
			string strSideLengths = pl.GetXPropStr("SideLengths");
			if (!string.IsNullOrEmpty(strSideLengths))
			{
				int i = 0;
				while (strSideLengths != "" && i < sideLengths.Length)
				{
					sideLengths[i] = ilStandardLIB.StrUpToToken(ref strSideLengths, ";").s2d();
					i++;
				}
			}
			else
			{
				for (int k = 0; k < pl.VertexList.Count - 1; k++)
					sideLengths[k] = Math.Round(pl.SideLength(pl.VertexList[k],
					pl.VertexList[k + 1]), decimalsNo);
			}
			return sideLengths;
		}

		/// <summary>
		/// Side count is vertex count minus one; a closed polyline is reopened as a side effect.
		/// </summary>
		private static int GetNoOfSides(vdPolyline pl)
		{
			if (pl == null)
				return 0;
			if (pl.Flag == VdConstPlineFlag.PlFlagCLOSE)
			{
				pl.Flag = VdConstPlineFlag.PlFlagOPEN;
				pl.UpdateEx();
			}
			return pl.VertexList.Count - 1;
		}

		/// <summary>
		/// Flags with 1 each side of the block's first polyline that holds the closest point to a
		/// related text. The result is null when the block has no polyline.
		/// </summary>
		public static int[] GetSidesWithParameters(vdBlock blk)
		{
			int[] parmSides = null;
			DocRelationships docRelationships = DocRelationships.Load(blk);
			foreach (vdFigure fig in blk.Entities)
			{
				if (fig is vdPolyline)
				{
					vdPolyline pl = fig as vdPolyline;
					parmSides = new int[GetNoOfSides(fig as vdPolyline)];
					FigRelationships figRelationships = docRelationships.FigRelationships(fig.alcId());
					if (figRelationships != null)
					{
						foreach (FigRelationship figRelationship in figRelationships.FigRels)
						{
							vdText txt = blk.GetFigureByAlcId(figRelationship.FigHandleId) as vdText;
							if (txt != null)
							{
								// A closest point at a shared vertex lies on both adjacent
								// segments, so both sides get flagged.
								gPoint pt = pl.getClosestPointTo(txt.InsertionPoint);
								for (int i = 0; i < pl.VertexList.Count - 1; i++)
								{
									vdCurve curve = pl.GetFigureAtSegmentIndex(i);
									if (curve != null)
										if (curve.PointOnCurve(pt, false))
											parmSides[i] = 1;
								}
							}
						}
					}
					// The sides are given in left to right order, as GetPolylineFromBlock and
					// GetSegmentLengths give the polyline's vertices.
					if (!IsLeft2Right(pl))
						Array.Reverse(parmSides);
					break;
				}
			}
			return parmSides;
		}

		/// <summary>
		/// Deletes every figure on the layer that carries a non-empty ParentFigIdV0, then purges
		/// erased items.
		/// </summary>
		public static void ClearFigsV0(vdLayer lr)
		{
			if (lr == null)
				return;
			vdEntities ents = lr.GetReferenceObjects();
			foreach (vdFigure figReinf in ents)
			{
				if (!string.IsNullOrEmpty(MsrmntXProps.GetMsrmntXPropStr(figReinf, MsrmntXPropsEnum.ParentFigIdV0)))
					figReinf.Deleted = true;
			}
			lr.Document.ClearEraseItems();
		}

		/// <summary>
		/// After clearing V0 figures, deletes each other live figure on the layer whose ParentFigId
		/// equals figr's id, ignoring case. When delFigure is true it also deletes figr, plus its
		/// block if figr is an insert. The document is marked modified and purged only when
		/// something was deleted.
		/// </summary>
		public static void ClearFigure(vdFigure figr, bool delFigure)
		{
			if (figr != null)
			{
				ClearFigsV0(figr.Layer);
				string parentFid = figr.LrFigId().ToString();
				bool modified = false;
				vdEntities ents = figr.Layer.GetReferenceObjects();
				foreach (vdFigure eFr in ents)
				{
                    if (eFr.Deleted)
                        continue;
					if (eFr == figr)
						continue;
					if (string.Compare(MsrmntXProps.GetMsrmntXPropStr(eFr, MsrmntXPropsEnum.ParentFigId), parentFid, true) == 0)
					{
						modified = true;
						eFr.Delete();
					}
				}
				if (delFigure)
				{
					modified = true;
					figr.Delete();
                    if (figr is vdInsert)
                        (figr as vdInsert).Block.Delete();
				}
				if (modified)
				{
					figr.Document.IsModified(true);
					figr.Document.ClearEraseItems();
				}
			}
		}

		/// <summary>
		/// For each polyline with relationships, sets the side at PolylineVertexNo to the value of
		/// the parameter named by the text's ShapeParam. For example, A=1.5 with vertex number 2
		/// sets side 2 to 1.5, and the text shows "1.5" unless ShapeParamHidden is "1". Dependants
		/// are then moved, and the block is shifted so its lower-left corner is at the origin, as
		/// in GetLibShapeBlock.
		/// </summary>
		public static void UpdateSideLengths(vdBlock blk, List<ilNameValue> prms, bool adjustSides)
		{
			DocRelationships docRelationships = DocRelationships.Load(blk);
			foreach (vdFigure fig in blk.Entities)
			{
				if (fig is vdPolyline)
				{
					FigRelationships figRelationships = docRelationships.FigRelationships(fig.alcId());
					if (figRelationships != null)
					{
						vdPolyline pl = fig as vdPolyline;
						double[] sideLengths = pl.GetSideLengths();
						foreach (FigRelationship fr in figRelationships.FigRels)
						{
							vdText txt = blk.GetFigureByAlcId(fr.FigHandleId) as vdText;
							if (txt != null)
							{
								string shapeParam = txt.GetXPropStr("ShapeParam");
								foreach (ilNameValue p in prms)
								{
									if (shapeParam == p.Name)
									{
										// Vertex numbers outside the side range match no index and
										// are ignored.
										for (int i = 0; i < sideLengths.Length; i++)
											if (fr.PolylineVertexNo == i)
											{
												sideLengths[i] = p.Value;
												txt.TextString = (txt.GetXPropStr("ShapeParamHidden") == "1") ? "" :
														p.Value.ToString().Num2View();
												break;
											}
									}
								}
								// Runs after the parameter loop, so an invisible relationship
								// always ends with an empty text.
								if (!fr.IsVisible)
									txt.TextString = "";
							}
						}
						pl.SetSideLengths(sideLengths);
						figRelationships.MoveDependants(blk, fig);
					}
				}
			}
			Box bx = blk.Entities.GetBoundingBox(false, true);
			gPoint shapePt = new gPoint(bx.Left, bx.Bottom, 0);
			Matrix matrix = new Matrix();
			matrix.TranslateMatrix(-shapePt.x, -shapePt.y, -shapePt.z);
			blk.Entities.Transformby(matrix);
			blk.Update();
		}
	}
}
