/*
 * Turns the titler's selection flags into the current hit, puts a handle editor over the canvas
 * for each selected node, line, word and character, keeps those editors in step with zoom and
 * scroll, and maps canvas points and cursor moves to text source indices. The fields hit,
 * onScreenEditors, settings and edit are shared by these methods. UpdateOnScreenEditors always
 * throws away every on-screen editor before it builds new ones, then refreshes the toolbar from
 * hit. Hit testing and cursor navigation move points between canvas space and a line's or
 * character's local space by inverting its CookedMatrix.
 */
namespace Sony.RaldaVo.TextGen.WidgetLibrary {
	using System;
	using System.Collections.Generic;
	using System.Drawing;

	using CoreUI;
	using CoreGraphics;
	using CoreGraphics.FilterLibrary;
	using CoreGraphics.FilterLibrary.Titler;
	using CoreGraphics.NodeLibrary;
	using CorePrimitives;
	using CoreGraphics.NodeLibrary.MetaText;
	using CoreGraphics.Layout;

	// META TEXT EDITOR
	public partial class MetaTextDirectEditor : Editor {
		/// <summary>
		/// Rebuilds hit from the Selected flags, going down node, line, word and character. The
		/// first level whose SelectedChildren is 0 sets the hit level. Each match replaces any
		/// earlier hit, and each break leaves only the loop it is in.
		/// </summary>
		private void RestoreSelection() {
		    Titler titler = (Titler)AttachedProperty;
			if (titler != null) {
				foreach (MetaTextNode mtn in titler.MetaTextNodes) {
				    if (mtn.Selected) {
						if (mtn.SelectedChildren == 0) {
							hit = new Hit(titler.MetaTextNodes, mtn, null, Hit.HitLevel.Node);
							break;
						}

						// select line
						foreach (MetaTextLineNode line in mtn.Lines) {
							if (line.Selected) {
								if (line.SelectedChildren == 0) {
									// A selected line with no selected children is hit at Line
									// level through its first character. A line with no words or
									// characters is passed over by the continue.
									if (line.Words.Count > 0 && line.Words[0].Characters.Count > 0) {
										hit = new Hit(titler.MetaTextNodes, mtn, line.Words[0].Characters[0], Hit.HitLevel.Line);
										break;
									}
									continue;
								}

								// select word
								foreach (MetaTextWordNode word in line.Words) {
									if (word.Selected) {
										if (word.SelectedChildren == 0) {
											if (word.Characters.Count > 0) {
												hit = new Hit(titler.MetaTextNodes, mtn, word.Characters[0], Hit.HitLevel.Word);
												break;
											}
											continue;
										}

										foreach (MetaTextCharacterNode chr in word.Characters) {
											if (chr.Selected) {
												hit = new Hit(titler.MetaTextNodes, mtn, chr, Hit.HitLevel.Character);
												break;
											}
										}
									}
								}
							}
						}
				    }
				}

				// Runs whenever a titler is attached, even when nothing is selected, so the
				// handles always match the selection just restored.
				UpdateOnScreenEditors(false);
			}
		}

		/// <summary>
		/// A word that is not empty leaves its trailing space out of the box. Lines, characters,
		/// whole nodes and empty words keep it. Height is always the full text height.
		/// </summary>
		private void UpdateReferenceBoundingBox(TransformEditor editor, IMetaTextNode node) {
			bool includeTrailing = true;
			if (node is MetaTextWordNode && !((MetaTextWordNode)node).IsEmpty) {
				includeTrailing = false;
			}
			Range hrange = node.GetHorizontalExtent(includeTrailing, false);
			Range vrange = node.GetVerticalExtent(TextVerticalExtent.FullHeight);
			editor.ReferenceBoundingBox = new RectangleF(
				(float)hrange.Start,
				(float)vrange.Start,
				(float)hrange.Length,
				(float)vrange.Length
			);
		}

		/// <summary>
		/// The name suffix is the list count before the add, so names run editor_0, editor_1 and so
		/// on within one rebuild. Whole MetaTextNodes get the node change handlers, including the
		/// before-update one. Every lower level gets TransformEditor_Changed.
		/// </summary>
		private void AddTransformEditor(CanvasNode canvas, object datacontext, string binding, bool indirectlySelected, bool selected, IMetaTextNode node) {
		    Matrix2D matrix = node.ParentMatrix;
		    bool mtn = node is MetaTextNode;
    
			int i = onScreenEditors.Count;
			string name = "editor_" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
			TransformEditor te = (TransformEditor)StyleSheet.CreateWidget(
				canvas,
				-1, //insert as top level at end of document
				typeof(TransformEditor),
				datacontext,
				binding,
				typeof(EditableMatrix),
				true, //don't allow override, do an update instead if one exists
                name,
				mtn ? new Editor.ChangeHandler(TransformEditor_NodeChanged)
					: new Editor.ChangeHandler(TransformEditor_Changed)
			);

			if (mtn) {
				te.ChangeNotificationBeforeUpdate += new Editor.ChangeHandler(TransformEditor_NodeChanged_BeforeUpdate);
            }

			// cover entire canvas
			te.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.FillParent);

			UpdateReferenceBoundingBox(te, node);
			// True for lines, words and characters, and false only for a whole MetaTextNode.
			te.NegateCenterOffset = ! (node is MetaTextNode);
			te.Clicked += TransformEditor_Clicked;
			te.DoubleClicked += TransformEditor_DoubleClicked;

			// When ParentMatrix is null, the editor's ViewMatrix is left as it is.
			if (matrix != null) {
				te.ViewMatrix = matrix.Clone();
			}

			te.Selected = selected;
			te.IndirectlySelected = indirectlySelected;
			te.LockAspectByDefault = (preferences.LockAspect == true);
			// Gradient handles show only when the node has a gradient fill and that fill is
			// enabled.
			te.ShowGradientHandles = (node.GradientFill != null && node.GradientFill.Enabled == true);
    
			onScreenEditors.Add(te);
		}

		private void AddPathEditor(CanvasNode canvas, object datacontext, string binding, MetaTextNode node) {
			int i = onScreenEditors.Count;
			string name = "editor_" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
			PathEditor pe = (PathEditor)StyleSheet.CreateWidget(
				canvas,
				-1, //insert as top level at end of document
				typeof(PathEditor),
				datacontext,
				binding,
				typeof(MetaTextPath),
				true, //don't allow override, do an update
                name,
				new Editor.ChangeHandler(PathEditor_Changed)
			);

			// cover entire canvas
			pe.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.FillParent);
			pe.ViewMatrix = node.CookedMatrix.Clone(); // PathEditor skips most of what TransformEditor does
			onScreenEditors.Add(pe);
		}

		/// <summary>
		/// Sub-node matrices are recomputed before the change is passed on, so listeners of Changed
		/// see the layout after the path edit.
		/// </summary>
		private void PathEditor_Changed(Editor editor, ChangeDetails change) {
			UpdateSubNodeMatrices();
			NotifyChange(editor, change);
		}

		/// <summary>
		/// Clearing the list after removing each editor by Id makes the next rebuild number its
		/// editors from 0 again.
		/// </summary>
		private void RemoveOnScreenEditors() {
		    CanvasNode controls = (CanvasNode)((Widget)Skin).FindChildById("controls");
			foreach (Editor editor in onScreenEditors) {
				controls.RemoveChildById(((Node)editor).Id);
			}
			onScreenEditors.Clear();
		}

		/// <summary>
		/// A navigation button is read-protected when hit cannot move that way. Edit is
		/// read-protected when nothing is hit. Nothing happens before the toolbar exists.
		/// </summary>
		private void UpdateToolbar() {
			if (toolbarButtons != null) {
				((Widget)toolbarButtons["edit"]).ReadProtect = hit.Level == Hit.HitLevel.None;
				((Widget)toolbarButtons["up"]).ReadProtect = !hit.CanNavigate(Hit.NavigationDirection.Up);
				((Widget)toolbarButtons["down"]).ReadProtect = !hit.CanNavigate(Hit.NavigationDirection.Down);
				((Widget)toolbarButtons["left"]).ReadProtect = !hit.CanNavigate(Hit.NavigationDirection.Left);
				((Widget)toolbarButtons["right"]).ReadProtect = !hit.CanNavigate(Hit.NavigationDirection.Right);
				toolbarButtons["lockaspect"].Enabled = (preferences.LockAspect == true);
			}
		}

		/// <summary>
		/// Walks every selected node, then its selected lines, words and characters. At each level
		/// it adds a transform editor bound to that item's EdTransform, so an editor is only made
		/// where all its ancestors are selected.
		/// </summary>
		private void UpdateOnScreenEditors(bool scrollToShowSelection) {
			CanvasNode controls = (CanvasNode)((Widget)Skin).FindChildById("controls");
			List<MetaTextNode> nodes = AttachedNodes;
			RemoveOnScreenEditors();

			if (nodes != null) {
				object datacontext = this.ActiveDataContext;
				// An empty Binding gives paths that start at MetaTextNodes; otherwise each path is
				// prefixed with Binding and a dot.
				string binding = string.IsNullOrEmpty(Binding) ? string.Empty : Binding + ".";
				// Ends as the binding of the last selected item visited, with deeper levels
				// visited after their parents. It stays empty when nothing is selected.
				string lastBinding = string.Empty;
				for (int m = 0; m < nodes.Count; m++) {
					MetaTextNode mtn = nodes[m];
					if (mtn.Selected) {
						string mtnBinding = binding + "MetaTextNodes." + DataBinding.IndexPropertyString(typeof(MetaTextNode), m);
						lastBinding = mtnBinding;
						// Each selected node gets a fresh rendering matrix before its editors are
						// built.
						mtn.ViewMatrix = settings.CreateRenderingMatrix(true);
						AddTransformEditor(controls, datacontext, mtnBinding + ".EdTransform",
						                         mtn.Selected,
						                         hit.Level == Hit.HitLevel.Node && mtn.Selected,
						                         mtn);

						// line matrices
						for (int l = 0; l < mtn.Lines.Count; l++) {
							MetaTextLineNode line = mtn.Lines[l];
						    if (line.Selected) {
								string lineBinding = mtnBinding + ".Lines." + DataBinding.IndexPropertyString(typeof(MetaTextLineNode), l);
								lastBinding = lineBinding;
								AddTransformEditor(controls, datacontext, lineBinding + ".EdTransform",
								                         line.Selected,
								                         hit.Level == Hit.HitLevel.Line && mtn.Selected,
								                         line);

								// word matrices
								for (int w = 0; w < line.Words.Count; w++) {
									MetaTextWordNode word = line.Words[w];
								    if (word.Selected) {
										string wordBinding = lineBinding + ".Words." + DataBinding.IndexPropertyString(typeof(MetaTextWordNode), w);
										lastBinding = wordBinding;
										AddTransformEditor(controls, datacontext, wordBinding + ".EdTransform",
										                         word.Selected,
										                         hit.Level == Hit.HitLevel.Word && mtn.Selected,
										                         word);

										// character matrices
										for (int c = 0; c < word.Characters.Count; c++) {
											MetaTextCharacterNode chr = word.Characters[c];
										    if (chr.Selected) {
												string chrBinding = wordBinding + ".Characters." + DataBinding.IndexPropertyString(typeof(MetaTextCharacterNode), c);
												lastBinding = chrBinding;
												AddTransformEditor(controls, datacontext, chrBinding + ".EdTransform",
												                         chr.Selected,
												                         hit.Level == Hit.HitLevel.Character,
												                         chr);
											}
										}
									}
								}
							}
						}

						// path
						if (hit.Level == Hit.HitLevel.Node && mtn.Path.Enabled) {
							AddPathEditor(controls, datacontext, mtnBinding + ".Path", mtn);
						}
					}
				}

				// Layout is applied once, after all editors have been added.
				controls.ApplyLayoutChange();
				if (an != null) {
					an(lastBinding, false);
				}
			}

			UpdateToolbar();
		
			// Scrolls to the center of the first selected transform editor. Path editors are
			// skipped.
			if (scrollToShowSelection) {
				foreach (Editor o in onScreenEditors) {
				    if (o is TransformEditor) { //paths 
						TransformEditor te = (TransformEditor)o;
						if (te.Selected) {
							KeepPointVisible(te.Center.PointFloat);
							break;
						}
					}
				}
			}
		}

	    /// <summary>
	    /// Zoom is set before offset, and then the canvas and handles are laid out again. Because
	    /// the editor passed is null, Changed reports this editor with an Undefined change.
	    /// </summary>
	    public void RestoreView(PointD offset, double zoom) {
			ViewSettings.Zoom = zoom;
			ViewSettings.Offset = offset;
			ViewSettingsChanged(this);
			NotifyChange(null, Editor.ChangeDetails.Undefined);
		}

		/// <summary>
		/// Sizes the canvas to the rectangle for the current aspect and gives every node a new
		/// clone of one rendering matrix. It then moves the transform, path and external editors to
		/// match.
		/// </summary>
		private void ViewSettingsChanged(object sender) {
			CanvasNode canvas = (CanvasNode)((Widget)Skin).FindChildById("canvas");
			RectangleF r;
		    if (canvas != null) {
				r = settings.GetCanvasRectangle(aspect, false);
				canvas.Box.ContentRectangle = new LayoutRectangle(r.Left, r.Top, r.Width, r.Height);
				canvas.ApplyLayoutChange();
			}

			List<MetaTextNode> nodes = AttachedNodes;
		    if (nodes != null) {
				Matrix2D matrix = settings.CreateRenderingMatrix(true);
				foreach (MetaTextNode mtn in nodes) {
					mtn.ViewMatrix = matrix.Clone(); // can't clone already cloned matrix, always clone fresh
				}

				UpdateTransformEditorMatrices();
				UpdatePathEditorMatrices();
			}

			// and other types of on click editors - such as legacy film editors
			UpdateExternalEditorPosition();

			// update zoomer
			if (zoomer != null && zoomer != sender) {
				// The zoomer is left alone when it raised this change, so a zoomer drag does not
				// feed back into the zoomer.
				zoomer.NormalizedZoom = ZoomConvert(settings.Zoom, true);
			}
		}

		private double Distance(double x0, double y0, double x1, double y1) {
			return Math.Sqrt((x0 - x1) * (x0 - x1) + (y0 - y1) * (y0 - y1));
		}

		/// <summary>
		/// Maps the point into the character's local space and compares its distance to the
		/// midpoints of the left and right edges. For example, with extent 10 to 20, height 0 to 8
		/// and point (12, 4), d0 is 2 and d1 is 8, so the result is true, the start side.
		/// </summary>
		private bool NearSideTest(MetaTextCharacterNode charNode, PointF ptf) {
			Matrix2D m = charNode.CookedMatrix.Clone();
			m.Invert();
			ptf = m.TransformPoint(ptf);
			Range hrange = charNode.GetHorizontalExtent(true, false);
			Range vrange = charNode.GetVerticalExtent(TextVerticalExtent.FullHeight);
			double d0 = Distance(hrange.Start, vrange.Start + vrange.Length / 2, ptf.X, ptf.Y);
			double d1 = Distance(hrange.End, vrange.Start + vrange.Length / 2, ptf.X, ptf.Y);
			return (d0 < d1);
		}

		/// <summary>
		/// x must already be in the line's local space. The character whose horizontal center is
		/// closest wins, and on a tie the earlier one is kept because the test is strict. nearSide
		/// is true when x lies left of that center. A line with no characters gives null with
		/// nearSide true.
		/// </summary>
		private MetaTextCharacterNode NearestCharacterOnLine(MetaTextLineNode line, double x, out bool nearSide) {
			MetaTextCharacterNode nearestNode = null;
			double minDistance = double.MaxValue;
			nearSide = true;

			foreach (MetaTextWordNode word in line.Words) {
				foreach (MetaTextCharacterNode chr in word.Characters) {
					Range chrange = chr.GetHorizontalExtent(true, true);
					double center = chrange.Start + chrange.Length / 2;
					double d = x - center;
					double d2 = Math.Abs(d);
					if (d2 < minDistance) {
						nearestNode = chr;
						minDistance = d2;
						nearSide = (x < center);
					}
				}
			}

			return nearestNode;
		}

		/// <summary>
		/// Needs at least one line. Besides the real lines, it scores a slot one line-height above
		/// the first line (l = -1) and one below the last (l = Count), comparing the point's local
		/// y with each slot's vertical center.
		/// </summary>
		private int FindNearestCharacter(MetaTextNode node, PointF ptf, out bool nearSide) {
			int nearestLine = -1;
			double minDistance = double.MaxValue;

			for (int l = -1; l < node.Lines.Count + 1; l++) {
				Matrix2D matrix;
				Range vrange;

				if (l < 0) {
					MetaTextLineNode line = node.Lines[0];
					matrix = line.CookedMatrix.Clone();
					matrix.Invert();
					vrange = line.GetVerticalExtent(TextVerticalExtent.FullHeight);
					vrange.Start -= vrange.Length;
				}
				else if (l == node.Lines.Count) {
					MetaTextLineNode line = node.Lines[node.Lines.Count - 1];
					matrix = line.CookedMatrix.Clone();
					matrix.Invert();
					vrange = line.GetVerticalExtent(TextVerticalExtent.FullHeight);
					vrange.Start += vrange.Length;
				}
				else {
					MetaTextLineNode line = node.Lines[l];
					matrix = line.CookedMatrix.Clone();
					matrix.Invert();
					vrange = line.GetVerticalExtent(TextVerticalExtent.FullHeight);
				}


				PointF localXY = matrix.TransformPoint(ptf);
				double d = Math.Abs(vrange.Start + vrange.Length / 2 - localXY.Y);

				if (d < minDistance) {
					nearestLine = l;
					minDistance = d;
				}
			}

			nearestLine = CorePrimitives.Macro.bound(nearestLine, 0, node.Lines.Count - 1);
			MetaTextLineNode transformLine = node.Lines[nearestLine];


			// A line with no words gives its own start index, with nearSide true.
			if (transformLine.Words.Count == 0) {
				nearSide = true;
				return transformLine.TextSourceIndex;
			}


			Matrix2D invertCookedMatrix = transformLine.CookedMatrix.Clone();
			invertCookedMatrix.Invert();
			PointF localXY2 = invertCookedMatrix.TransformPoint(ptf);


			MetaTextCharacterNode m = NearestCharacterOnLine(transformLine, localXY2.X, out nearSide);

			return m != null ? m.TextSourceIndex : transformLine.TextSourceIndex;
		}



		/// <summary>
		/// Goes through the nodes from last to first, so later nodes win. While edit is set, only
		/// its node is tested. An exact character hit gives level None with NearSide set; otherwise
		/// a bounding-box hit selects the whole node. It returns null when neither pass finds
		/// anything.
		/// </summary>
		private Hit HittestInternal(PointF ptf) {
			Hit hit = null;
			List<MetaTextNode> nodes = AttachedNodes;
			if (nodes != null) {
				for (int i = nodes.Count - 1; i >= 0; i--) {
					MetaTextNode mtn = nodes[i];
					if (edit == null || edit.Node == mtn) {
						MetaTextCharacterNode chr = mtn.HittestSubNodes(ptf);
						if (chr != null) {
							hit = new Hit(nodes, mtn, chr, Hit.HitLevel.None);
							hit.NearSide = NearSideTest(chr, ptf);
							break;
						}
					}
				}

				// no actual hit test, see if the point lies
				// within the bounding box of any of the selected
				// nodes - if it does, we select that node
				if (hit == null) {
					for (int i = nodes.Count - 1; i >= 0; i--) {
						MetaTextNode mtn = nodes[i];
						if (edit == null || edit.Node == mtn) {
							if (mtn.HittestAgaintBoundingBox(ptf)) {
								hit = new Hit(nodes, mtn, null, Hit.HitLevel.Node);
								break;
							}
						}
					}
				}
			}

			return hit;
		}

		/// <summary>
		/// The image layer is drawn at the origin only when it exists and image layers are not
		/// disabled.
		/// </summary>
		private void viewport_Draw(GraphicsState gs) {
			if (imageLayer != null && !imageLayersDisabled) {
				Composite.Blt(gs.Graphics, imageLayer, 0, 0);
			}
		}

		/// <summary>
		/// The +1 lets the position just past a line's last character belong to that line. For
		/// example, a line starting at 5 with length 3 owns cursors 5 through 8. The result is -1
		/// when no line owns the cursor.
		/// </summary>
		private int CursorLineIndex(MetaTextNode node, int cursor) {
			for (int l = 0; l < node.Lines.Count; l++) {
				MetaTextLineNode line = node.Lines[l];
				int ti = line.TextSourceIndex;
				if (cursor >= ti && cursor < ti+line.GetTextLength()+1) {
					return l;
				}
			}
			return -1;
		}

		private MetaTextLineNode CursorLine(MetaTextNode node, int cursor) {
			int index = CursorLineIndex(node, cursor);
			if (index >= 0) {
				return node.Lines[index];
			}
			return null;
		}

		/// <summary>
		/// linedelta is clamped into the line range, so moving up from the first line returns
		/// cursor unchanged. An empty target line gives its start index.
		/// </summary>
		private int GetNearestCursorPosition(MetaTextNode node, int cursor, int linedelta) {
			// get line before/after with the same index
			MetaTextLineNode line = CursorLine(node, cursor);
			int lineIndex = node.Lines.IndexOf(line);
			int nextlineIndex = CorePrimitives.Macro.bound(lineIndex + linedelta, 0, node.Lines.Count -  1);
			if (nextlineIndex != lineIndex) {

				MetaTextLineNode nextline = node.Lines[nextlineIndex];
				if (nextline.IsEmpty) {
					return nextline.TextSourceIndex;
				}
	
				// pixel position of the current cursor
				PointF[] cursorPosition = GetCursorPosition(node, cursor);
	
				// invert the matrix for nextline so we can see where the pixel lies locally
				Matrix2D m = node.Lines[nextlineIndex].CookedMatrix.Clone();
				m.Invert();
				// The cursor's first pixel point is taken into the target line's local space, so x
				// is compared in that line's coordinates.
				PointF p = m.TransformPoint(cursorPosition[0]);
	
				// nearest character - so that can move the cursor, specifying near side so we can ensure we're not off by one
				bool nearSide;
				MetaTextCharacterNode nearest = NearestCharacterOnLine(nextline, p.X, out nearSide); // out nearSide so convert to index
				// A point on the far side of the nearest character puts the cursor after it.
				return nearest.TextSourceIndex + (nearSide ? 0 : 1);
			}
			return cursor;
		}

		/// <summary>
		/// A negative direction moves back and a positive one moves forward. When the cursor maps
		/// to no line, moving forward steps one position on. Moving back retries one position
		/// earlier, and returns that position if the retry also fails.
		/// </summary>
		private int GetNearestWordPosition(MetaTextNode node, int cursor, int direction) {
			int lineIndex, wordIndex, charIndex, charsInWord;
			node.GetCharacterNodeIndices(cursor, false, out lineIndex, out wordIndex, out charIndex, out charsInWord);

			if (lineIndex < 0) {
				if (direction > 0) {
					return cursor + 1;
				}
				if (!node.GetCharacterNodeIndices(cursor - 1, false, out lineIndex, out wordIndex, out charIndex, out charsInWord)) {
					return cursor - 1;
				}
			}

			MetaTextLineNode line = node.Lines[lineIndex];

			// With a positive charsInWord, the cursor jumps to the first character of the word at
			// wordIndex when moving back, or just past its last character when moving forward.
			if (charsInWord > 0) {
				MetaTextWordNode word = line.Words[wordIndex];
				if (direction < 0) {
					cursor = word.Characters[0].TextSourceIndex;
				}
				else {
					cursor = word.Characters[word.Characters.Count - 1].TextSourceIndex + 1;
				}
			}
			else if (charsInWord == 0) {
				// navigate to next lowest level
				if (direction < 0) {
					if (wordIndex == 0) {
						if (lineIndex >= 0) {
							cursor = line.TextSourceIndex - 1; // stepping off the top
						}
					}
					else {
						cursor = line.Words[wordIndex - 1].Characters[0].TextSourceIndex;
					}
				}
				else {
					if (wordIndex == line.Words.Count - 1) {
						MetaTextWordNode word = line.Words[wordIndex];
						cursor = word.Characters[word.Characters.Count - 1].TextSourceIndex + 1; // navigate to end of line
					}
					else {
						cursor = line.Words[wordIndex + 1].Characters[0].TextSourceIndex;
					}
				}
			}
			return cursor;
		}
	}
}
