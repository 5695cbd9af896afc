/*
 * Reads and edits the paper-space layouts of the active AutoCAD drawing and returns anonymous
 * objects. Errors come back as objects with an error field rather than as thrown exceptions.
 * CollectLayouts walks each non-model layout's block to list attribute blocks, texts on chosen
 * layers and viewports. UpdateBlockAttributes writes attribute values by tag, with per-layout
 * overrides and a dry run; UpdateViewport edits one viewport found by hex handle; ManageLayout
 * validates names and then makes one LayoutManager call. Every public method first resolves the
 * active document and returns the shared no-document error when there is none.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Licensing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using StringTables;

namespace AcadRibbon
{
	/// <summary>
	/// Holds no state of its own; each call reads the current document afresh through ActiveDoc.
	/// </summary>
	internal static class LayoutService
	{
		/// <summary>
		/// Read on each access, so a method works on whatever DocumentResolver.Current is at that
		/// moment; it can be null, which each public method checks before doing anything else.
		/// </summary>
		private static Document ActiveDoc
		{
			get
			{
				return DocumentResolver.Current;
			}
		}

		/// <summary>
		/// Error object returned by all four public methods when no document is available; its text
		/// comes from the string table.
		/// </summary>
		private static object NoDocument()
		{
			return new
			{
				error = StringTable.Text244()
			};
		}

		/// <summary>
		/// Keeps only the exception message, so the exception type and stack trace are not part of
		/// the result.
		/// </summary>
		private static object Failure(Exception ex)
		{
			return new
			{
				error = ex.Message
			};
		}

		/// <summary>
		/// Defaults to 4 digits; the callers in UpdateViewport pass 4 explicitly.
		/// </summary>
		private static double Round(double value, int digits = 4)
		{
			return Math.Round(value, digits);
		}

		/// <summary>
		/// Turns a viewport CustomScale into a label in one of three ways: zero or negative gives a
		/// fixed text, 1 or more shows the scale rounded to 4 digits, and below 1 shows its
		/// reciprocal rounded to 2 digits. Example: 0.02 gives 1/0.02 = 50 in the reciprocal
		/// format, while 2.5 gives 2.5 in the direct one.
		/// </summary>
		private static string FormatScaleLabel(double scale)
		{
			if (scale <= 0.0)
			{
				return StringTable.Text91();
			}
			if (scale >= 1.0)
			{
				return string.Format(StringTable.GetString677(), Math.Round(scale, 4));
			}
			return string.Format(StringTable.GetString678(), Math.Round(1.0 / scale, 2));
		}

		/// <summary>
		/// Read-only scan under a document lock, using an open-close transaction that is never
		/// committed. For each paper-space layout it counts the ids in the layout block and skips
		/// the first viewport while listing the others. It also lists attributed block references,
		/// filtered by name when blockName is given, and DBText or MText whose layer is in
		/// targetLayers.
		/// </summary>
		public static object CollectLayouts(string blockName, string[] targetLayers, int maxResultsPerLayer)
		{
			Document document = ActiveDoc;
			if (document == null)
			{
				return NoDocument();
			}
			Database database = document.Database;
			using (document.LockDocument())
			{
				using (OpenCloseTransaction openCloseTransaction = database.TransactionManager.StartOpenCloseTransaction())
				{
					// Layer set that ignores case; a null targetLayers makes it empty, so no texts
					// are collected at all.
					HashSet<string> targets = new HashSet<string>(targetLayers ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
					List<object> layoutResults = new List<object>();
					// Model space is dropped here, so the result only ever describes paper-space
					// layouts.
					foreach (Layout layout in from l in LayoutResolver.GetSortedLayouts(database, openCloseTransaction)
						where !l.ModelType
						select l)
					{
						List<object> blocks = new List<object>();
						List<object> texts = new List<object>();
						List<object> viewports = new List<object>();
						// The increment comes before the type checks, so ids that do not open as
						// Entity and entities whose handling throws are counted too.
						int objectCount = 0;
						bool paperViewportSeen = false;
						foreach (ObjectId entityId in (BlockTableRecord)openCloseTransaction.GetObject(layout.BlockTableRecordId, OpenMode.ForRead))
						{
							// A failure on one entity is logged and the loop moves on to the next
							// id, so one bad object does not end the scan of its layout.
							try
							{
								objectCount++;
								if (!(openCloseTransaction.GetObject(entityId, OpenMode.ForRead) is Entity entity))
								{
									continue;
								}
								if (entity is Viewport viewport)
								{
									// The first viewport is the layout's own paper-space viewport,
									// and it is left out of the list. Number can't tell it: it is
									// -1 outside the current layout and for a viewport that is off.
									if (!paperViewportSeen)
									{
										paperViewportSeen = true;
										continue;
									}
									viewports.Add(new
									{
										handle = viewport.Handle.ToString(),
										scale = FormatScaleLabel(viewport.CustomScale),
										locked = viewport.Locked,
										on = viewport.On
									});
								}
								else if (entity is BlockReference blockReference)
								{
									// References without attributes are never listed. A null or
									// empty blockName accepts every name; otherwise the name must
									// match, ignoring case.
									if (blockReference.AttributeCollection.Count <= 0 || (!string.IsNullOrEmpty(blockName) && !blockReference.Name.Equals(blockName, StringComparison.OrdinalIgnoreCase)))
									{
										continue;
									}
									Dictionary<string, string> attributes = new Dictionary<string, string>();
									foreach (ObjectId attributeId in blockReference.AttributeCollection)
									{
										if (openCloseTransaction.GetObject(attributeId, OpenMode.ForRead) is AttributeReference attributeReference)
										{
											// Indexer assignment means that when two attributes
											// share a tag, the later one wins instead of throwing.
											attributes[attributeReference.Tag] = attributeReference.TextString;
										}
									}
									blocks.Add(new
									{
										handle = blockReference.Handle.ToString(),
										name = blockReference.Name,
										attributes
									});
								}
								else if (entity is DBText dbText)
								{
									// The cap tests texts.Count, which holds texts from every
									// target layer of this layout, so with maxResultsPerLayer 5
									// and two target layers at most 5 texts are kept in total. A
									// value of zero or below collects none.
									if (targets.Contains(dbText.Layer) && texts.Count < maxResultsPerLayer)
									{
										texts.Add(new
										{
											handle = dbText.Handle.ToString(),
											layer = dbText.Layer,
											text = dbText.TextString
										});
									}
								}
								else if (entity is MText mText && targets.Contains(mText.Layer) && texts.Count < maxResultsPerLayer)
								{
									texts.Add(new
									{
										handle = mText.Handle.ToString(),
										layer = mText.Layer,
										text = mText.Text
									});
								}
							}
							catch (Exception ex)
							{
								DiagnosticLog.LogInfo(StringTable.GetString679() + ex.Message);
							}
						}
						// CanonicalMediaName can throw; any failure leaves paperSize null, and an
						// empty name is also reported as null.
						string paperSize = null;
						try
						{
							paperSize = layout.CanonicalMediaName;
						}
						catch
						{
							//ignored
						}
						layoutResults.Add(new
						{
							name = layout.LayoutName,
							order = layout.TabOrder,
							paperSize = (string.IsNullOrEmpty(paperSize) ? null : paperSize),
							objectCount,
							blocks,
							texts,
							viewports
						});
					}
					return new
					{
						layoutCount = layoutResults.Count,
						layouts = layoutResults
					};
				}
			}
		}

		/// <summary>
		/// Writes attribute values on every reference to blockName in the selected paper-space
		/// layouts. The values for a layout start from updates and are overlaid by that layout's
		/// entry in updatesPerLayout. With dryRun the same changes are worked out and reported, but
		/// attributes are only opened for read and nothing is committed.
		/// </summary>
		public static object UpdateBlockAttributes(string blockName, Dictionary<string, string> updates, Dictionary<string, Dictionary<string, string>> updatesPerLayout, string[] targetLayouts, bool dryRun)
		{
			Document document = ActiveDoc;
			if (document == null)
			{
				return NoDocument();
			}
			if (string.IsNullOrWhiteSpace(blockName))
			{
				return new
				{
					error = StringTable.Text98()
				};
			}
			// At least one of the two maps must have entries; a per-layout map on its own is
			// enough.
			if ((updates == null || updates.Count == 0) && (updatesPerLayout == null || updatesPerLayout.Count == 0))
			{
				return new
				{
					error = StringTable.GetString680()
				};
			}
			Database database = document.Database;
			using (document.LockDocument())
			{
				using (Transaction transaction = database.TransactionManager.StartTransaction())
				{
					try
					{
						HashSet<string> targets = new HashSet<string>(targetLayouts ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
						// Copied into a map that ignores case so per-layout keys match layout
						// names regardless of case; if two keys differ only in case, the later one
						// wins.
						Dictionary<string, Dictionary<string, string>> perLayout = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
						if (updatesPerLayout != null)
						{
							foreach (KeyValuePair<string, Dictionary<string, string>> entry in updatesPerLayout)
							{
								perLayout[entry.Key] = entry.Value;
							}
						}
						List<Layout> paperLayouts = LayoutResolver.GetSortedLayouts(database, transaction).Where((Layout l) => !l.ModelType).ToList();
						// Here targetLayouts filters layout names, not drawing layers. When it is
						// empty, every paper-space layout is used.
						List<Layout> selectedLayouts = paperLayouts.Where((Layout l) => targets.Count == 0 || targets.Contains(l.LayoutName)).ToList();
						List<string> errors = new List<string>();
						// Names in targetLayouts or per-layout keys that match no paper-space
						// layout become errors but do not stop the run. A per-layout key for a
						// real layout that is left out of a non-empty targetLayouts is simply not
						// applied, with no error.
						foreach (string missingName in from r in targets.Concat(perLayout.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
							where !paperLayouts.Any((Layout l) => l.LayoutName.Equals(r, StringComparison.OrdinalIgnoreCase))
							select r)
						{
							errors.Add(StringTable.Text255() + missingName + StringTable.GetString681());
						}
						List<object> results = new List<object>();
						int changedReferences = 0;
						foreach (Layout layout in selectedLayouts)
						{
							// Per-layout values override shared ones by tag, ignoring case.
							// Example: updates {A:1, B:2} with overrides {b:3} give A=1 and B=3
							// for that layout.
							Dictionary<string, string> tagValues = new Dictionary<string, string>(updates ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
							if (perLayout.TryGetValue(layout.LayoutName, out var overrides))
							{
								foreach (KeyValuePair<string, string> entry in overrides)
								{
									tagValues[entry.Key] = entry.Value;
								}
							}
							// A layout with nothing to set is skipped without any error, even if
							// it lacks the block.
							if (tagValues.Count == 0)
							{
								continue;
							}
							BlockTableRecord blockTableRecord = (BlockTableRecord)transaction.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
							bool blockFound = false;
							foreach (ObjectId entityId in blockTableRecord)
							{
								if (!(transaction.GetObject(entityId, OpenMode.ForRead) is BlockReference blockReference) || !blockReference.Name.Equals(blockName, StringComparison.OrdinalIgnoreCase))
								{
									continue;
								}
								blockFound = true;
								List<object> changes = new List<object>();
								HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
								foreach (ObjectId attributeId in blockReference.AttributeCollection)
								{
									// In a dry run, attributes are opened for read only, so none
									// is opened for write.
									if (!(transaction.GetObject(attributeId, dryRun ? OpenMode.ForRead : OpenMode.ForWrite) is AttributeReference attributeReference))
									{
										continue;
									}
									string newValue;
									if (!tagValues.TryGetValue(attributeReference.Tag, out newValue))
									{
										continue;
									}
									// A tag counts as seen even when it is constant or unchanged,
									// so it is not reported as missing as well.
									seen.Add(attributeReference.Tag);
									// Constant attributes cannot take a value here; each one is
									// reported as an error and left as it is.
									if (attributeReference.IsConstant)
									{
										errors.Add(layout.LayoutName + StringTable.GetString682() + attributeReference.Tag + StringTable.GetString683());
										continue;
									}
									string textString = attributeReference.TextString;
									// Only a differing value produces a change entry, so a
									// reference whose values already match still appears in
									// results with an empty changes list.
									if (!(textString == newValue))
									{
										changes.Add(new
										{
											tag = attributeReference.Tag,
											oldValue = textString,
											newValue
										});
										if (!dryRun)
										{
											attributeReference.TextString = newValue;
										}
									}
								}
								// Missing tags are reported per reference: a tag absent from three
								// matching references gives three errors.
								foreach (string missingTag in tagValues.Keys.Where((string x) => !seen.Contains(x)))
								{
									errors.Add(layout.LayoutName + StringTable.GetString684() + missingTag + StringTable.Text108() + blockName + StringTable.Text109());
								}
								// Counts block references with at least one change, and the total
								// is returned as updatedLayouts; two changed references in one
								// layout add two.
								if (changes.Count > 0)
								{
									changedReferences++;
								}
								results.Add(new
								{
									layout = layout.LayoutName,
									blockHandle = blockReference.Handle.ToString(),
									changes
								});
							}
							// A selected layout that has values to set but no reference to the
							// block gets an error.
							if (!blockFound)
							{
								errors.Add(layout.LayoutName + StringTable.GetString685() + blockName + StringTable.GetString686());
							}
						}
						// An uncommitted AutoCAD transaction is aborted when disposed, so a dry
						// run leaves the drawing unchanged.
						if (!dryRun)
						{
							transaction.Commit();
						}
						return new
						{
							dryRun = dryRun,
							updatedLayouts = changedReferences,
							results,
							errors
						};
					}
					catch (Exception ex)
					{
						// Any exception, including one raised while writing, returns only its
						// message, and the uncommitted transaction is rolled back on dispose.
						return Failure(ex);
					}
				}
			}
		}

		/// <summary>
		/// Finds a viewport by hexadecimal handle, applies only the options that have values, then
		/// commits once. A locked viewport is unlocked for size, position, view or scale changes.
		/// Its lock is set at the end to options.Locked or, when that is absent, back to what it
		/// was.
		/// </summary>
		public static object UpdateViewport(string handleStr, OptionalSettings options)
		{
			Document document = ActiveDoc;
			if (document == null)
			{
				return NoDocument();
			}
			Database database = document.Database;
			using (document.LockDocument())
			{
				using (Transaction transaction = database.TransactionManager.StartTransaction())
				{
					try
					{
						// Parsed as plain hex; NumberStyles.HexNumber does not accept a 0x prefix.
						// Example: "2F1" gives 753.
						if (!long.TryParse(handleStr, NumberStyles.HexNumber, null, out var handleValue))
						{
							return new
							{
								error = StringTable.Text241() + handleStr + StringTable.GetString687()
							};
						}
						ObjectId objectId = database.GetObjectId(false, new Handle(handleValue), 0);
						if (objectId.IsNull)
						{
							return new
							{
								error = StringTable.Text243() + handleStr
							};
						}
						// Opened for write before any option is checked; an object of another type
						// at that handle yields an error.
						Viewport viewport = transaction.GetObject(objectId, OpenMode.ForWrite) as Viewport;
						if (viewport == null)
						{
							return new
							{
								error = StringTable.Text122() + handleStr + StringTable.GetString688()
							};
						}
						// In AutoCAD, Number 1 marks the layout's own paper-space viewport while
						// its layout is current, and that viewport is refused here.
						if (viewport.Number == 1)
						{
							return new
							{
								error = StringTable.GetString689()
							};
						}
						List<string> changes = new List<string>();
						List<string> warnings = new List<string>();
						double? customScale = options.Scale;
						if (options.ScaleDenominator.HasValue)
						{
							if (options.ScaleDenominator.Value <= 0.0)
							{
								return new
								{
									error = StringTable.GetString690()
								};
							}
							// ScaleDenominator takes precedence over Scale and is used as a
							// denominator. 50 gives CustomScale 0.02.
							customScale = 1.0 / options.ScaleDenominator.Value;
						}
						// Also checks a plain Scale, so zero or a negative Scale is refused before
						// anything is changed.
						if (customScale.HasValue && customScale.Value <= 0.0)
						{
							return new
							{
								error = StringTable.GetString691()
							};
						}
						bool wasLocked = viewport.Locked;
						// Only scale, size, centre and view-centre options force an unlock; On,
						// freeze, thaw and Locked alone do not.
						bool needsUnlock = customScale.HasValue || options.ViewCenterX.HasValue || options.ViewCenterY.HasValue || options.Width.HasValue || options.Height.HasValue || options.CenterX.HasValue || options.CenterY.HasValue;
						// Lock state the viewport must end with: the requested value, or else the
						// original one.
						bool locked = options.Locked ?? wasLocked;
						if (needsUnlock && wasLocked)
						{
							viewport.Locked = false;
							// The warning also says whether the viewport ends up locked again.
							warnings.Add(StringTable.GetString692() + (locked ? StringTable.GetString694() : StringTable.GetString693()));
						}
						if (options.Width.HasValue)
						{
							viewport.Width = options.Width.Value;
							changes.Add(string.Format(StringTable.GetString695(), Round(options.Width.Value, 4)));
						}
						if (options.Height.HasValue)
						{
							viewport.Height = options.Height.Value;
							changes.Add(string.Format(StringTable.GetString696(), Round(options.Height.Value, 4)));
						}
						// A missing coordinate keeps its current value, and Z is always kept.
						// Example: only CenterX 10 on a centre of (4,6,0) gives (10,6,0).
						if (options.CenterX.HasValue || options.CenterY.HasValue)
						{
							Point3d centerPoint = viewport.CenterPoint;
							viewport.CenterPoint = new Point3d(options.CenterX ?? centerPoint.X, options.CenterY ?? centerPoint.Y, centerPoint.Z);
							changes.Add(StringTable.GetString502());
						}
						if (options.ViewCenterX.HasValue || options.ViewCenterY.HasValue)
						{
							Point2d viewCenter = viewport.ViewCenter;
							viewport.ViewCenter = new Point2d(options.ViewCenterX ?? viewCenter.X, options.ViewCenterY ?? viewCenter.Y);
							changes.Add(StringTable.GetString503());
						}
						if (customScale.HasValue)
						{
							viewport.CustomScale = customScale.Value;
							changes.Add(StringTable.GetString697() + FormatScaleLabel(customScale.Value));
						}
						if (options.On.HasValue)
						{
							viewport.On = options.On.Value;
							changes.Add(string.Format(StringTable.GetString698(), options.On.Value));
						}
						// Unknown layer names only add warnings; if none of them resolve, no
						// change entry is added.
						if (options.FreezeLayers != null && options.FreezeLayers.Length != 0)
						{
							ObjectIdCollection objectIdCollection = ResolveLayerIds(database, transaction, options.FreezeLayers, warnings);
							if (objectIdCollection.Count > 0)
							{
								viewport.FreezeLayersInViewport(objectIdCollection.GetEnumerator());
								changes.Add(string.Format(StringTable.GetString699(), objectIdCollection.Count));
							}
						}
						if (options.ThawLayers != null && options.ThawLayers.Length != 0)
						{
							ObjectIdCollection objectIdCollection2 = ResolveLayerIds(database, transaction, options.ThawLayers, warnings);
							if (objectIdCollection2.Count > 0)
							{
								viewport.ThawLayersInViewport(objectIdCollection2.GetEnumerator());
								changes.Add(string.Format(StringTable.GetString700(), objectIdCollection2.Count));
							}
						}
						// Runs after all edits, so it restores the earlier lock or applies the
						// requested one; the change is listed only when Locked was given.
						if (viewport.Locked != locked)
						{
							viewport.Locked = locked;
							if (options.Locked.HasValue)
							{
								changes.Add(string.Format(StringTable.GetString701(), locked));
							}
						}
						// With no change and no Locked value, nothing is committed and an error is
						// returned. A Locked value equal to the current state still counts as a
						// request, so the call commits and succeeds.
						if (changes.Count == 0 && !options.Locked.HasValue)
						{
							return new
							{
								error = StringTable.GetString702()
							};
						}
						transaction.Commit();
						// scale and locked are read back from the viewport after the edits.
						return new
						{
							success = true,
							viewportHandle = handleStr,
							changes,
							scale = FormatScaleLabel(viewport.CustomScale),
							locked = viewport.Locked,
							warnings
						};
					}
					catch (Exception ex)
					{
						return Failure(ex);
					}
				}
			}
		}

		/// <summary>
		/// Looks each name up in the layer table, where AutoCAD names ignore case. An unknown name
		/// adds a warning to the caller's list and is left out of the returned ids.
		/// </summary>
		private static ObjectIdCollection ResolveLayerIds(Database db, Transaction tr, string[] names, List<string> warnings)
		{
			ObjectIdCollection objectIdCollection = new ObjectIdCollection();
			LayerTable layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
			foreach (string text in names)
			{
				if (layerTable.Has(text))
				{
					objectIdCollection.Add(layerTable[text]);
				}
				else
				{
					warnings.Add(StringTable.Text168() + text + StringTable.GetString703());
				}
			}
			return objectIdCollection;
		}

		/// <summary>
		/// Validates an action and its names against the current layout list, then makes one
		/// LayoutManager call and returns the new list. Four actions are accepted, each leading to
		/// one of CreateLayout, CopyLayout, RenameLayout and DeleteLayout. The checks use a short
		/// read-only transaction that is disposed before LayoutManager is used.
		/// </summary>
		public static object ManageLayout(string action, string targetLayout, string newName, string sourceLayoutName, bool dryRun)
		{
			Document document = ActiveDoc;
			if (document == null)
			{
				return NoDocument();
			}
			// The document must also be the active one, because LayoutManager.Current works on the
			// active document.
			if (!DocumentResolver.IsActiveDocument(document))
			{
				return new
				{
					error = StringTable.GetString704()
				};
			}
			// A null action becomes the string-table default; it is then trimmed and lowercased
			// before being compared with the accepted action strings.
			action = (action ?? StringTable.Text91()).Trim().ToLowerInvariant();
			if (action != StringTable.GetString705() && action != StringTable.Text142() && action != StringTable.GetString706() && action != StringTable.GetString707())
			{
				return new
				{
					error = StringTable.GetString708()
				};
			}
			if (string.IsNullOrWhiteSpace(targetLayout))
			{
				return new
				{
					error = StringTable.GetString709()
				};
			}
			Database database = document.Database;
			// Filled only for the action leading to DeleteLayout, so its dry run can report how
			// many ids the layout's block holds.
			int objectCount = 0;
			List<string> allLayoutNames;
			using (OpenCloseTransaction openCloseTransaction = database.TransactionManager.StartOpenCloseTransaction())
			{
				List<Layout> layoutList = LayoutResolver.GetSortedLayouts(database, openCloseTransaction);
				// Includes the model layout, so every name check below also sees it.
				allLayoutNames = layoutList.Select((Layout l) => l.LayoutName).ToList();
				if (action == StringTable.GetString707())
				{
					Layout layout = layoutList.FirstOrDefault((Layout l) => l.LayoutName.Equals(targetLayout, StringComparison.OrdinalIgnoreCase));
					if (layout != null)
					{
						objectCount = ((BlockTableRecord)openCloseTransaction.GetObject(layout.BlockTableRecordId, OpenMode.ForRead)).Cast<ObjectId>().Count();
					}
				}
			}
			// For the action leading to CreateLayout, the new name must not already be in use,
			// ignoring case.
			if (action == StringTable.GetString705())
			{
				if (allLayoutNames.Any((string x) => x.Equals(targetLayout, StringComparison.OrdinalIgnoreCase)))
				{
					return new
					{
						error = StringTable.GetString710() + targetLayout + StringTable.Text101()
					};
				}
			}
			else if (action == StringTable.Text142())
			{
				// For copy, sourceLayoutName is the source and must exist. targetLayout is the new
				// name and must not exist yet.
				if (string.IsNullOrWhiteSpace(sourceLayoutName))
				{
					return new
					{
						error = StringTable.GetString711()
					};
				}
				if (!allLayoutNames.Any((string x) => x.Equals(sourceLayoutName, StringComparison.OrdinalIgnoreCase)))
				{
					return new
					{
						error = StringTable.Text255() + sourceLayoutName + StringTable.Text256() + string.Join(StringTable.Text245(), allLayoutNames)
					};
				}
				if (sourceLayoutName.Equals(StringTable.Text260(), StringComparison.OrdinalIgnoreCase))
				{
					return new
					{
						error = StringTable.GetString712()
					};
				}
				if (allLayoutNames.Any((string x) => x.Equals(targetLayout, StringComparison.OrdinalIgnoreCase)))
				{
					return new
					{
						error = StringTable.GetString710() + targetLayout + StringTable.Text101()
					};
				}
			}
			else if (action == StringTable.GetString706())
			{
				if (string.IsNullOrWhiteSpace(newName))
				{
					return new
					{
						error = StringTable.GetString713()
					};
				}
				if (!allLayoutNames.Any((string x) => x.Equals(targetLayout, StringComparison.OrdinalIgnoreCase)))
				{
					return new
					{
						error = StringTable.Text255() + targetLayout + StringTable.Text256() + string.Join(StringTable.Text245(), allLayoutNames)
					};
				}
				if (targetLayout.Equals(StringTable.Text260(), StringComparison.OrdinalIgnoreCase))
				{
					return new
					{
						error = StringTable.GetString714()
					};
				}
				// A new name that differs from targetLayout only in case is allowed, since the
				// only clash would be with the layout itself.
				if (allLayoutNames.Any((string x) => x.Equals(newName, StringComparison.OrdinalIgnoreCase)) && !newName.Equals(targetLayout, StringComparison.OrdinalIgnoreCase))
				{
					return new
					{
						error = StringTable.GetString710() + newName + StringTable.Text101()
					};
				}
			}
			else if (action == StringTable.GetString707())
			{
				if (!allLayoutNames.Any((string x) => x.Equals(targetLayout, StringComparison.OrdinalIgnoreCase)))
				{
					return new
					{
						error = StringTable.Text255() + targetLayout + StringTable.Text256() + string.Join(StringTable.Text245(), allLayoutNames)
					};
				}
				if (targetLayout.Equals(StringTable.Text260(), StringComparison.OrdinalIgnoreCase))
				{
					return new
					{
						error = StringTable.GetString715()
					};
				}
				// Only the action leading to DeleteLayout has a dry-run answer; for the other
				// actions dryRun is ignored and the change goes ahead.
				if (dryRun)
				{
					return new
					{
						success = true,
						action = action,
						layout = allLayoutNames.First((string x) => x.Equals(targetLayout, StringComparison.OrdinalIgnoreCase)),
						objectCount,
						dryRun = StringTable.GetString716()
					};
				}
			}
			// All name checks come before this; outside a command context nothing is changed and
			// an error is returned.
			if (!CommandDispatcher.InCommandContext)
			{
				return new
				{
					error = StringTable.Text263()
				};
			}
			LayoutManager current = LayoutManager.Current;
			if (action == StringTable.GetString705())
			{
				current.CreateLayout(targetLayout);
			}
			else if (action == StringTable.Text142())
			{
				// Existing layout names are passed with the case stored in the drawing, taken from
				// allLayoutNames rather than as typed.
				current.CopyLayout(allLayoutNames.First((string x) => x.Equals(sourceLayoutName, StringComparison.OrdinalIgnoreCase)), targetLayout);
			}
			else if (action == StringTable.GetString706())
			{
				current.RenameLayout(allLayoutNames.First((string x) => x.Equals(targetLayout, StringComparison.OrdinalIgnoreCase)), newName);
			}
			else if (action == StringTable.GetString707())
			{
				current.DeleteLayout(allLayoutNames.First((string x) => x.Equals(targetLayout, StringComparison.OrdinalIgnoreCase)));
			}
			// A fresh transaction reads the list after the change, so the result shows the new
			// names and order.
			using (OpenCloseTransaction openCloseTransaction2 = database.TransactionManager.StartOpenCloseTransaction())
			{
				List<string> layoutNames = LayoutResolver.GetSortedLayouts(database, openCloseTransaction2).Select((Layout l) => l.LayoutName).ToList();
				return new
				{
					success = true,
					action = action,
					dryRun = false,
					layouts = layoutNames
				};
			}
		}
	}
}
