/*
 * Hooks every document text view as it is created and attaches a per-view sink that keeps a
 * clipboard history and lets the user pick a history entry after a paste. The listener builds one
 * sink manager and one options object, fetches an options service from the first view, and hands
 * each new view to the manager, which keeps sinks in a list until their view closes. Each sink
 * catches copy, cut and paste through a command filter and records copied text in a data manager
 * shared by all sinks of the listener. On paste it inserts the text itself, shows a popup listing
 * the history and highlights the pasted span. While the popup or highlight is live, caret moves,
 * buffer changes, Escape or a digit key from 1 to 9 act on it, and two polling timers find the key
 * processor and marker provider stored in the view properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using EnvDTE80;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Utilities;
using System.Windows;
using Microsoft.VisualStudio.OLE.Interop;
using EnvDTE;
using System.Windows.Threading;
using System.Threading;
using SyvoRix.VS10X.Common;
using SyvoRix.VS10X.CS10Support;

namespace SyvoRix.VS10X.SuperCopyPaste
{
	/// <summary>
	/// The export attributes limit calls to views whose content type is text and whose roles
	/// include Document.
	/// </summary>
	[Export(typeof(IWpfTextViewCreationListener))]
	[ContentType("text")]
	[TextViewRole(PredefinedTextViewRoles.Document)]
	internal sealed class TextViewCreationListener : IWpfTextViewCreationListener
	{
		/// <summary>
		/// Exporting this field defines the adornment layer that sinks later fetch by the same
		/// name, and ordering it after the caret layer draws the popup above the caret. The field
		/// itself stays null; only its attributes matter.
		/// </summary>
		[Export(typeof(AdornmentLayerDefinition))]
		[Name("CS10SuperCopyPasteAdornmentLayer")]
		[Order(After = PredefinedAdornmentLayers.Caret)]
		public AdornmentLayerDefinition SuperCopyPasteLayerDefinition = null;

		/// <summary>
		/// These editor services are filled in by MEF imports. The second one turns the WPF view
		/// into the view adapter that accepts the command filter.
		/// </summary>
		[Import]
		internal IEditorOperationsFactoryService EditorOperationsFactoryService { get; set; }
		[Import(typeof(IVsEditorAdaptersFactoryService))]
		internal IVsEditorAdaptersFactoryService EditorAdaptersFactoryService { get; set; }

		/// <summary>
		/// Looked up only on the first TextViewCreated call; every later view reuses the same
		/// instance.
		/// </summary>
		OptionsService _optionsService = null;

		SuperCopyPasteOptions _options = null;

		TextViewSinkManager _sinkManager = null;

		/// <summary>
		/// Any exception here is only logged, so the listener is still created even if setup fails.
		/// </summary>
		public TextViewCreationListener()
		{
			try
			{
				_sinkManager = new TextViewSinkManager();
				_options = new SuperCopyPasteOptions();
			}
			catch (Exception ex)
			{
				Xout.LogExc(ex);
			}
		}

		/// <summary>
		/// Gets the editor operations for the view and registers a new sink with a fresh command
		/// filter for it. Any exception is logged rather than thrown back to the editor.
		/// </summary>
		void IWpfTextViewCreationListener.TextViewCreated(IWpfTextView textView)
		{
			try
			{
				if(_optionsService == null)
				{
					DteAdapter dteAdapter = new DteAdapter(textView.TextBuffer);
					_optionsService = dteAdapter.OptionsService;
				}
				IEditorOperations editorOperations = EditorOperationsFactoryService.GetEditorOperations(textView);

				_sinkManager.Add(textView, editorOperations, _optionsService, new CommandFilter(textView),
					EditorAdaptersFactoryService, _options);
			}
			catch (Exception ex)
			{
				Xout.LogExc(ex);
			}
		}

		/// <summary>
		/// Keeps every live sink referenced while its view is open. It passes each sink the same
		/// data manager, so all views share one history.
		/// </summary>
		private class TextViewSinkManager
		{
			private DataManager _dataManager = new DataManager();

			private List<TextViewSink> sinks = new List<TextViewSink>();

			/// <summary>
			/// The manager subscribes to Closed before storing the sink, so the sink can take
			/// itself out of the list when its view closes.
			/// </summary>
			public void Add(IWpfTextView textView, IEditorOperations editorOperations, OptionsService optionsService,
				CommandFilter commandFilter, IVsEditorAdaptersFactoryService EditorAdaptersFactoryService, SuperCopyPasteOptions options)
			{
				try
				{
					TextViewSink sink = new TextViewSink(textView, editorOperations, optionsService,
						commandFilter, EditorAdaptersFactoryService, _dataManager, options);
					sink.Closed += this._sink_Closed;

					sinks.Add(sink);
				}
				catch (Exception ex)
				{
					Xout.LogExc(ex);
				}
			}

			/// <summary>
			/// Removes the closing sink from the list; a sender that is not a sink is ignored.
			/// </summary>
			private void _sink_Closed(object sender, EventArgs e)
			{
				try
				{
					TextViewSink sink = sender as TextViewSink;
					if(sink != null)
					{
						sinks.Remove(sink);
					}
				}
				catch (Exception ex)
				{
					Xout.LogExc(ex);
				}
			}

			/// <summary>
			/// Ties one view to the shared history. It intercepts copy, cut and paste, performs the
			/// paste itself inside a DTE undo context, shows the history popup and marker
			/// highlight, and unhooks everything when the view closes.
			/// </summary>
			private class TextViewSink
			{
				private IWpfTextView _textView = null;
				private IEditorOperations _editorOperations = null;
				private SuperCopyPasteUI _adornment = null;
				private IAdornmentLayer _layer = null;
				/// <summary>
				/// Tag under which the popup is added to and removed from the adornment layer; both
				/// calls must use the same value.
				/// </summary>
				private string _adornmentTag = "CS10SuperCopyPaste";
				/// <summary>
				/// Text of the last paste started by the paste command. It stays empty until then,
				/// and digit-key replacement is refused while it is empty.
				/// </summary>
				private string _lastExplicitPaste = string.Empty;
				private OptionsService _optionsService = null;
				private CommandFilter _commandFilter = null;
				private MyKeyProcessor _keyProcessor = null;

				private System.Threading.Timer _timerKeyProcessorFinder = null;
				private System.Threading.TimerCallback _timerKeyProcessorFinderCallback = null;

				private IVsEditorAdaptersFactoryService _editorAdaptersFactoryService = null;

				private MarkerSpansProvider _markerSpansProvider = null;
				private DispatcherTimer _timerGetMarkerSpansProvider = null;
				/// <summary>
				/// Counts marker-provider lookups so that polling stops after 1000 attempts, at
				/// least about 100 seconds at the 100 ms interval.
				/// </summary>
				private int _timerGetMarkerSpansProviderCallback_loopPrevention = 0;

				/// <summary>
				/// True while the history popup is shown. It is mirrored into the PopupOpen flags
				/// of the command filter and key processor.
				/// </summary>
				private bool _popupOpen = false;
				private DataManager _dataManager = null;

				private DTE2 _dte2 = null;
				/// <summary>
				/// Set for Basic content; the paste path skips smart formatting when it is set.
				/// </summary>
				private bool _isVB = false;

				private SuperCopyPasteOptions _options = null;

				private EventHandler _Closed = null;
				/// <summary>
				/// The custom accessors update the delegate with a compare-exchange loop. Each pass
				/// combines or removes the handler on a snapshot of _Closed and retries if another
				/// thread changed the field in between, so concurrent subscriptions are not lost.
				/// </summary>
				public event EventHandler Closed
				{
					add
					{
						EventHandler initialDelegates;
						EventHandler finalDelegate;
						do
						{
							initialDelegates = this._Closed;
							finalDelegate = (EventHandler)Delegate.Combine(initialDelegates, value);
						} while(initialDelegates != System.Threading.Interlocked.CompareExchange<EventHandler>(
							ref this._Closed, finalDelegate, initialDelegates));
					}
					remove
					{
						EventHandler initialDelegates;
						EventHandler finalDelegate;
						do
						{
							initialDelegates = this._Closed;
							finalDelegate = (EventHandler)Delegate.Remove(initialDelegates, value);
						} while(initialDelegates != System.Threading.Interlocked.CompareExchange<EventHandler>(
							ref this._Closed, finalDelegate, initialDelegates));
					}
				}
				/// <summary>
				/// The handler is copied into a local first, so a handler removed on another thread
				/// after the null check cannot make the call fail.
				/// </summary>
				private void OnClosed()
				{
					EventHandler handler = this._Closed;

					if(handler != null)
					{
						handler(this, new EventArgs());
					}
				}

				/// <summary>
				/// Tracking spans of the last paste, one per pasted region, which digit-key
				/// replacement selects again. They follow later edits to the buffer.
				/// </summary>
				private List<ITrackingSpan> _selected = new List<ITrackingSpan>();

				private int keyProcessorFinderCallback_InfiniteLoopPrevention = 0;

				/// <summary>
				/// Stores the dependencies, detects Basic content and hooks view and popup events.
				/// It then starts two polls, a thread-pool timer for the key processor and a
				/// dispatcher timer for the marker provider, each first firing after 100 ms.
				/// </summary>
				public TextViewSink(IWpfTextView textView, IEditorOperations editorOperations, OptionsService optionsService,
					CommandFilter commandFilter, IVsEditorAdaptersFactoryService EditorAdaptersFactoryService, DataManager dataManager,
					SuperCopyPasteOptions options)
				{
					this._textView = textView;
					this._optionsService = optionsService;
					this._commandFilter = commandFilter;
					this._editorAdaptersFactoryService = EditorAdaptersFactoryService;
					this._dataManager = dataManager;
					this._options = options;

					// If reading the content type throws, the name stays empty and the view is
					// treated as not Basic.
					string contentTypeName = string.Empty;
					try
					{
						contentTypeName = textView.TextBuffer.ContentType.TypeName;
					}
					catch
					{ }
					this._isVB = contentTypeName.Equals("Basic");

					DteAdapter dteAdapter = new DteAdapter(this._textView.TextBuffer);
					this._dte2 = dteAdapter.DTE2;

					this._editorOperations = editorOperations;
					this._adornment = new SuperCopyPasteUI(options);
					// The popup binds to the shared data manager, so its list shows history items
					// from every view.
					this._adornment.DataContext = this._dataManager;
					this._adornment.listbox.ItemsSource = this._dataManager.Items;
					this._adornment.Loaded += this._adornment_Loaded;
					this._adornment.Unloaded += this._adornment_Unloaded;
					this._layer = this._textView.GetAdornmentLayer("CS10SuperCopyPasteAdornmentLayer");
					this._ConnectAllEvents();

					this._timerKeyProcessorFinderCallback = this._KeyProcessorFinderCallback;
					// A due time of 100 ms with an infinite period fires once. The callback
					// reschedules itself with Change until it succeeds or gives up.
					this._timerKeyProcessorFinder = new System.Threading.Timer(this._timerKeyProcessorFinderCallback, null, 100, Timeout.Infinite);

					// Runs on the current dispatcher at ApplicationIdle priority, so lookups
					// happen on the UI thread only when it is idle.
					this._timerGetMarkerSpansProvider = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.ApplicationIdle,
						this._timerGetMarkerSpansProviderCallback, Dispatcher.CurrentDispatcher);
					this._timerGetMarkerSpansProvider.Start();
				}

				/// <summary>
				/// Stops the timer while it works and restarts it only if the provider is still
				/// missing, so each tick is one attempt. Once the provider is found or 1000
				/// attempts are used, the field is set to null, and _textView_Closed then has
				/// nothing to stop.
				/// </summary>
				private void _timerGetMarkerSpansProviderCallback(object sender, EventArgs e)
				{
					try
					{
						this._timerGetMarkerSpansProvider.Stop();

						try
						{
							// GetProperty throws when the key is absent; the empty catch leaves
							// the provider null so that the poll retries.
							this._markerSpansProvider = this._textView.Properties.GetProperty<MarkerSpansProvider>("MarkerSpansProvider92");
						}
						catch { }

						this._timerGetMarkerSpansProviderCallback_loopPrevention++;
						if(this._markerSpansProvider == null && this._timerGetMarkerSpansProviderCallback_loopPrevention < 1000)
						{
							this._timerGetMarkerSpansProvider.Start();
						}
						else
						{
							this._timerGetMarkerSpansProvider = null;
						}
					}
					catch (Exception ex)
					{
						Xout.LogExc(ex);
					}
				}

				/// <summary>
				/// _DisconnectAllEvents removes these same four handlers, so both lists must be
				/// kept in step.
				/// </summary>
				private void _ConnectAllEvents()
				{
					this._textView.GotAggregateFocus += this._textView_GotAggregateFocus;
					this._textView.LostAggregateFocus += this._textView_LostAggregateFocus;
					this._textView.LayoutChanged += this._textView_LayoutChanged;
					this._textView.Closed += this._textView_Closed;
				}

				private void _DisconnectAllEvents()
				{
					this._textView.Closed -= this._textView_Closed;
					this._textView.LayoutChanged -= this._textView_LayoutChanged;
					this._textView.GotAggregateFocus -= this._textView_GotAggregateFocus;
					this._textView.LostAggregateFocus -= this._textView_LostAggregateFocus;
				}

				/// <summary>
				/// On each layout pass while the popup should be open, it is shown again if it is
				/// not visible and moved back to the bottom-right of the viewport. This keeps it in
				/// place through scrolling and resizing.
				/// </summary>
				private void _textView_LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
				{
					try
					{
						if(this._popupOpen)
						{
							if(!this._adornment.IsVisible)
							{
								this._ShowAdornment();
							}
							this._RepositionAdornment();
						}
					}
					catch (Exception ex)
					{
						Xout.LogExc(ex);
					}
				}

				/// <summary>
				/// The filter is inserted on focus, not at creation. _AddCommandFilter does nothing
				/// once Added is set, so repeated focus events add it only once.
				/// </summary>
				private void _textView_GotAggregateFocus(object sender, EventArgs e)
				{
					try
					{
						this._AddCommandFilter();
					}
					catch (Exception ex)
					{
						Xout.LogExc(ex);
					}
				}

				/// <summary>
				/// Losing focus closes the popup and removes the paste highlight.
				/// </summary>
				private void _textView_LostAggregateFocus(object sender, EventArgs e)
				{
					this._HideAndClearMarker();
				}

				/// <summary>
				/// Raising Closed first lets the manager drop this sink before the filter,
				/// handlers and timers are removed.
				/// </summary>
				private void _textView_Closed(object sender, EventArgs e)
				{
					try
					{
						this.OnClosed();
						this._RemoveCommandFilter();
						this._DisconnectAllEvents();
						this._DisconnectControlEvents();
						this._commandFilter.CopyPasteOperation -= this._commandFilter_CopyPasteOperation;
						this._timerKeyProcessorFinder.Dispose();
						if(this._timerGetMarkerSpansProvider != null) { this._timerGetMarkerSpansProvider.Stop(); }
						if(this._timerClearMarkers != null) { this._timerClearMarkers.Stop(); }
					}
					catch (Exception ex)
					{
						Xout.LogExc(ex);
					}
				}

				private void _KeyProcessorFinderCallback(object data)
				{
					try
					{
						// Retries every 100 ms on a pool thread, at most about 1000 times (roughly
						// 100 seconds). Copy and paste handling is only hooked once the key
						// processor is found, because the popup code uses it without null checks.
						// The timer is disposed once found or the limit is reached.
						if(keyProcessorFinderCallback_InfiniteLoopPrevention++ > 1000) { this._timerKeyProcessorFinder.Dispose(); return; }

						try
						{
							// The key processor is stored under its own type as the property key.
							// GetProperty throws when it is absent, and the empty catch turns that
							// into another retry.
							this._keyProcessor = this._textView.Properties.GetProperty<MyKeyProcessor>(typeof(MyKeyProcessor));
						}
						catch { }

						if(_keyProcessor == null)
						{
							this._timerKeyProcessorFinder.Change(100, Timeout.Infinite);
						}
						else
						{
							this._timerKeyProcessorFinder.Dispose();
							// Subscribed only here, so this sink reacts to copy, cut and paste
							// only after the key processor exists.
							this._commandFilter.CopyPasteOperation += this._commandFilter_CopyPasteOperation;
						}
					}
					catch (Exception ex)
					{
						Xout.LogExc(ex);
					}
				}

				/// <summary>
				/// Copy and cut close an open popup and push the selection onto the history. Paste
				/// first adds the clipboard text to the history when it differs from the current
				/// buffer, which takes in text copied elsewhere. It then pastes the data manager's
				/// current buffer itself and shows the popup when the history is not empty.
				/// </summary>
				private void _commandFilter_CopyPasteOperation(object sender, CommandFilter.CopyPasteOperationEventArgs e)
				{
					try
					{
						switch(e.OperationKind)
						{
							case CommandFilter.CopyPasteOperationKind.Copy:
								if(!this._textView.Selection.IsEmpty)
								{
									if(this._popupOpen)
									{
										this._HideAdornment();
									}
									this._StoreSelection();
								}
								break;
							case CommandFilter.CopyPasteOperationKind.Cut:
								// When the editor operations report that cutting is not possible,
								// nothing is stored.
								if(this._editorOperations.CanCut && !this._textView.Selection.IsEmpty)
								{
									if(this._popupOpen)
									{
										this._HideAdornment();
									}
									this._StoreSelection();
								}
								break;
							case CommandFilter.CopyPasteOperationKind.Paste:
								if(this._editorOperations.CanPaste)
								{
									if(Clipboard.ContainsText() && Clipboard.GetText() != this._dataManager.CurrentBuffer) 
									{
										this._dataManager.AddItem(Clipboard.GetText());
									}

									// Remembered so that a later digit key can tell that a paste
									// happened; an empty value blocks replacement.
									this._lastExplicitPaste = this._dataManager.CurrentBuffer;

									this._Paste(this._lastExplicitPaste);
									
									if(this._dataManager.ItemCount > 0)
									{
										this._ShowAdornment();
									}
								}
								break;
							default:
								break;
						}
					}
					catch (Exception ex)
					{
						Xout.LogExc(ex);
					}
				}

				/// <summary>
				/// Escape closes the popup, removes the highlight and clears any selection.
				/// </summary>
				private void _commandFilter_ControlKeyPressed(object sender, CommandFilter.ControlKeyPressedEventArgs e)
				{
					try
					{
						switch(e.KeyKind)
						{
							case CommandFilter.ControlKeyKind.Escape:
								this._HideAndClearMarker();
								if(!_textView.Selection.IsEmpty)
								{
									_textView.Selection.Clear();
								}
								break;
							default:
								break;
						}
					}
					catch (Exception ex)
					{
						Xout.LogExc(ex);
					}
				}

				/// <summary>
				/// Shared by focus loss, caret moves, buffer changes and Escape. If the popup is
				/// open, _Hide_Processor detaches control events unless markers are shown; if
				/// markers are shown, the second branch detaches the events and clears the markers.
				/// </summary>
				private void _HideAndClearMarker()
				{
					if(this._popupOpen)
					{
						this._HideAdornment();
					}

					if(_markersShown)
					{
						this._DisconnectControlEvents();
						this._ClearMarkers();
					}
				}

				/// <summary>
				/// Digit keys pick the history entry at that position, so key 1 reads Items[0]. The
				/// regions of the last paste are selected again, a single region in stream mode and
				/// several regions as one box. _Paste then replaces them, so the digit swaps the
				/// pasted text for the chosen entry.
				/// </summary>
				private void _keyProcessor_KeyPressed(object sender, MyKeyProcessor.KeyPressedEventArgs e)
				{
					try
					{
						int keyNumber = 0;
						
						switch(e.KeyKind)
						{
							case MyKeyProcessor.KeyKind.N1:
								keyNumber = 1;
								break;
							case MyKeyProcessor.KeyKind.N2:
								keyNumber = 2;
								break;
							case MyKeyProcessor.KeyKind.N3:
								keyNumber = 3;
								break;
							case MyKeyProcessor.KeyKind.N4:
								keyNumber = 4;
								break;
							case MyKeyProcessor.KeyKind.N5:
								keyNumber = 5;
								break;
							case MyKeyProcessor.KeyKind.N6:
								keyNumber = 6;
								break;
							case MyKeyProcessor.KeyKind.N7:
								keyNumber = 7;
								break;
							case MyKeyProcessor.KeyKind.N8:
								keyNumber = 8;
								break;
							case MyKeyProcessor.KeyKind.N9:
								keyNumber = 9;
								break;
							default:
								break;
						}

						// Keys outside 1 to 9, or past the item count, do nothing. For example,
						// with 3 items key 4 is ignored.
						if(keyNumber > 0 && keyNumber <= this._dataManager.ItemCount)
						{
							if(this._lastExplicitPaste.Length == 0) { return; }

							// Detached first so that the selection change and the edit made here
							// do not trigger _HideAndClearMarker partway through.
							this._DisconnectControlEvents();

							if(_selected.Count > 0)
							{
								this._textView.Selection.Clear();
								ITextSnapshot snapshot = this._textView.TextBuffer.CurrentSnapshot;

								if(_selected.Count > 1)
								{
									// The box runs from the lowest start to the highest end. For
									// example, regions at 10–15 and 40–45 give the span 10–45,
									// whose corners define the box.
									SnapshotPoint lowPoint = _selected[0].GetStartPoint(snapshot),
										highPoint = _selected[0].GetEndPoint(snapshot);
									for(int i = 1; i < _selected.Count; i++)
									{
										SnapshotPoint sp = _selected[i].GetStartPoint(snapshot),
											ep = _selected[i].GetEndPoint(snapshot);

										if(sp.Position < lowPoint.Position) { lowPoint = sp; }
										if(ep.Position > highPoint.Position) { highPoint = ep; }
									}
									this._textView.Selection.Mode = TextSelectionMode.Box;
									this._textView.Selection.Select(new SnapshotSpan(lowPoint, highPoint), false);

								}
								else
								{
									this._textView.Selection.Mode = TextSelectionMode.Stream;
									this._textView.Selection.Select(_selected[0].GetSpan(snapshot), false);
								}

							}

							string text = this._dataManager.Items[keyNumber - 1].Text;
							this._Paste(text);

							// In the box path the selection is still there after _Paste, so it is
							// cleared here.
							if(!this._textView.Selection.IsEmpty)
							{
								this._textView.Selection.Clear();
							}

							// When the option is on, the chosen entry becomes the newest history
							// item. The last SetData call leaves it as the clipboard text, so the
							// next paste reads it.
							if((bool)this._options.LoadOption(SuperCopyPasteOptions.OptionKind.MakeHistoryCurrent))
							{
								this._dataManager.AddItem(text);
								System.Windows.Clipboard.SetData(DataFormats.Rtf, "");
								System.Windows.Clipboard.SetData(DataFormats.Html, "");
								System.Windows.Clipboard.SetData(DataFormats.Text, text);
							}

							// Control events are reattached after the edit and then the popup
							// closes. While markers are shown, the events stay attached until the
							// clear timer fires or the caret moves.
							this._ConnectControlEvents();
							this._HideAdornment();
						}
					}
					catch (Exception ex)
					{
						Xout.LogExc(ex);
					}
				}

				/// <summary>
				/// Several spans, as in a box selection, are joined with newlines into one history
				/// item. For example, a two-line box holding "ab" and "cd" stores "ab", a newline,
				/// then "cd".
				/// </summary>
				private void _StoreSelection()
				{
					if(!this._textView.Selection.IsEmpty)
					{
						this._dataManager.AddItem(string.Join(Environment.NewLine, this._textView.Selection.SelectedSpans.Select(span => span.GetText())));
					}
				}

				/// <summary>
				/// With no selection or a stream selection, the selection is deleted and the text
				/// is inserted at the caret, with any virtual space filled first. With a box
				/// selection, every selected span is replaced by the same text. Both paths record
				/// the result in _selected, wrap the edit in a DTE undo context titled with the
				/// text, and highlight it and arm the five-second clear timer when the marker
				/// provider exists.
				/// </summary>
				private void _Paste(string text)
				{
					this._DisconnectControlEvents();

					var createTimerClearMarkers = new Action(() =>
						{
							// The timer is built once, stopped and reused.
							// restartTimerClearMarkers restarts it so that the five seconds count
							// from the latest paste.
							if(this._timerClearMarkers == null) {
								this._timerClearMarkers = new DispatcherTimer(new TimeSpan(0, 0, 0, 5), DispatcherPriority.ApplicationIdle,
									this._timerClearMarkersCallback, Dispatcher.CurrentDispatcher);
								this._timerClearMarkers.Stop();
							} 
						});

					var restartTimerClearMarkers = new Action(() =>
						{
							if(this._timerClearMarkers != null)
							{
								if(this._timerClearMarkers.IsEnabled) { this._timerClearMarkers.Stop(); }
								_timerClearMarkers.Start();
							}
						});

					// Old regions are dropped so that _selected describes only this paste.
					this._selected.Clear();

					bool isStreamSelection = (!this._textView.Selection.IsEmpty && this._textView.Selection.Mode == TextSelectionMode.Stream);
					if (this._textView.Selection.IsEmpty || isStreamSelection)
					{
						if(!this._textView.Selection.IsEmpty)
						{
							this._editorOperations.Delete();
						} 

						var caret = this._textView.Caret.Position;

						// The buffer position ignores virtual space, so a caret past the line end
						// reports the line end here and the gap is counted separately in adjust.
						SnapshotPoint pasteDestination = caret.BufferPosition;
						int adjust = 0;
						if(this._textView.Caret.InVirtualSpace)
						{
							adjust = this._textView.Caret.Position.VirtualSpaces;
						}

						int insertPosition = pasteDestination.Position;

						// This DTE edit point is later used as the start of smart formatting. The
						// try records whether the move up one line succeeded, so that the move
						// down after the insert runs only in that case.
						TextDocument currentDocument = this._dte2.ActiveDocument.Object("TextDocument") as EnvDTE.TextDocument;
						EditPoint initialPoint = null;
						if(currentDocument != null)
						{
							initialPoint = currentDocument.CreateEditPoint(currentDocument.Selection.ActivePoint);
						}
						bool isOneLineUpPossible = false;
						try
						{
							initialPoint.LineUp(1);
							isOneLineUpPossible = true;
						}
						catch
						{
							//nothing happens
						}

						string adjustText = string.Empty;
						// Virtual spaces are turned into real whitespace so the clip lands at the
						// visual column. With tabs kept, tab stops count from the line-end column:
						// on an empty line with tab size 4, 10 virtual spaces become two tabs and
						// two spaces.
						if(adjust > 0)
						{
							adjustText = new string(' ', adjust);
							if(this._textView.Options.IsOptionDefined<bool>(DefaultOptions.ConvertTabsToSpacesOptionId, false)
								&& !this._textView.Options.GetOptionValue<bool>(DefaultOptions.ConvertTabsToSpacesOptionId)
								&& this._textView.Options.IsOptionDefined<int>(DefaultOptions.TabSizeOptionId, false))
							{
								int tabSize = this._textView.Options.GetOptionValue<int>(DefaultOptions.TabSizeOptionId);
								int lineEndColumn = 0;
								foreach(char c in pasteDestination.GetContainingLine().GetText())
								{
									lineEndColumn = (c == '\t') ? (lineEndColumn / tabSize + 1) * tabSize : lineEndColumn + 1;
								}
								// Example: if the line text ends at column 6, the tab size is 4
								// and there are 5 virtual spaces, then (6+5)/4 − 6/4 = 2 − 1 = 1
								// tab and (6+5)%4 = 3 spaces. The tab reaches column 8 and the
								// spaces reach column 11. When no tab stop is crossed,
								// numberOfTabs is 0 and all adjust columns stay spaces.
								int numberOfTabs = (lineEndColumn + adjust) / tabSize - lineEndColumn / tabSize;
								int numberOfSpaces = (numberOfTabs > 0) ? (lineEndColumn + adjust) % tabSize : adjust;
								adjustText = new string('\t', numberOfTabs) + new string(' ', numberOfSpaces);
							}
						}

						UndoContext undoContext = this._dte2.UndoContext;
						// Groups the insert and the smart format below, so a single undo reverts
						// the paste.
						undoContext.Open("Paste '" + text + "'", false);

						var edit = this._textView.TextBuffer.CreateEdit();

						string stuffToInsert = adjustText + text;

						edit.Insert(insertPosition, stuffToInsert);
						edit.Apply();

						// The tracking span starts after the added whitespace, so markers and
						// replacement cover only the pasted text. EdgeExclusive keeps typing at
						// its edges out of the span.
						var stuffInsertedSpan = this._textView.TextBuffer.CurrentSnapshot.CreateTrackingSpan(
							insertPosition + adjustText.Length, text.Length, SpanTrackingMode.EdgeExclusive);
						this._selected.Add(stuffInsertedSpan);

						// Smart formatting runs from the edit point to the DTE active point. A
						// failure is ignored, and the paste itself stays.
						if(currentDocument != null && !this._isVB)
						{
							if(isOneLineUpPossible)
							{
								initialPoint.LineDown(1);
							}
							var secondPoint = currentDocument.CreateEditPoint(currentDocument.Selection.ActivePoint);
							try
							{
								initialPoint.SmartFormat(secondPoint);
							}
							catch { }
						}

						undoContext.Close();

						if(this._markerSpansProvider != null)
						{
							createTimerClearMarkers();

							// Older highlights are cleared first so that only this paste is
							// marked.
							if(_markersShown) { this._ClearMarkers(); }

							this._markerSpansProvider.AddSnapshotSpan(MarkerKind.Marker9, new SnapshotSpan(this._textView.TextBuffer.CurrentSnapshot,
								stuffInsertedSpan.GetSpan(this._textView.TextBuffer.CurrentSnapshot)));
							this._markersShown = true;

							restartTimerClearMarkers();
						}

						// The caret moves to the end of the inserted text, read through the
						// tracking span in the current snapshot.
						this._textView.Caret.MoveTo(new SnapshotPoint(this._textView.TextBuffer.CurrentSnapshot,
								stuffInsertedSpan.GetSpan(this._textView.TextBuffer.CurrentSnapshot).End.Position));
					}
					else
					{
						// Spans are tracked EdgeInclusive so that after Replace each one covers
						// the new text.
						foreach(SnapshotSpan sp in this._textView.Selection.SelectedSpans)
						{
							this._selected.Add(this._textView.TextBuffer.CurrentSnapshot.CreateTrackingSpan(sp.Span, SpanTrackingMode.EdgeInclusive));
						}

						UndoContext undoContext = this._dte2.UndoContext;
						undoContext.Open("Paste '" + text + "'", false);

						var edit = this._textView.TextBuffer.CreateEdit();
						// All replacements go into one edit, so every span is taken from the same
						// snapshot and earlier replacements do not shift later ones.
						foreach(ITrackingSpan sp in this._selected)
						{
							edit.Replace(sp.GetSpan(this._textView.TextBuffer.CurrentSnapshot), text);
						}
						edit.Apply();

						undoContext.Close();

						if(this._markerSpansProvider != null)
						{
							createTimerClearMarkers();

							if(_markersShown) { this._ClearMarkers(); }

							foreach(ITrackingSpan sp in this._selected)
							{
								this._markerSpansProvider.AddSnapshotSpan(MarkerKind.Marker9, new SnapshotSpan(this._textView.TextBuffer.CurrentSnapshot,
									sp.GetSpan(this._textView.TextBuffer.CurrentSnapshot)));
							}
							this._markersShown = true;

							restartTimerClearMarkers();
						}
					}

					this._ConnectControlEvents();
				}
				/// <summary>
				/// Created by _Paste on the first paste that has a marker provider; null until
				/// then.
				/// </summary>
				private DispatcherTimer _timerClearMarkers = null;

				/// <summary>
				/// Fires five seconds after the latest paste and removes the highlight. Control
				/// events are kept while the popup is open, so digit keys and Escape still work.
				/// </summary>
				private void _timerClearMarkersCallback(object sender, EventArgs e)
				{
					try
					{
						if(!_popupOpen) { this._DisconnectControlEvents(); }
						if(this._markersShown) { this._ClearMarkers(); }
					}
					catch (Exception ex)
					{
						Xout.LogExc(ex);
					}
				}

				private bool _markersShown = false;

				/// <summary>
				/// Stops the pending clear timer, then removes every highlight of this marker kind.
				/// </summary>
				private void _ClearMarkers()
				{
					if(this._markerSpansProvider != null)
					{
						if(this._timerClearMarkers.IsEnabled) { this._timerClearMarkers.Stop(); }

						this._markerSpansProvider.Clear(MarkerKind.Marker9);
						this._markersShown = false;
					}
				}

				private Microsoft.VisualStudio.TextManager.Interop.IVsTextView _vsTextView = null;
				/// <summary>
				/// Inserts the command filter into the command chain of the view adapter and stores
				/// the returned next target on the filter. Added is set only on S_OK, so a failed
				/// attempt is tried again on the next focus.
				/// </summary>
				private void _AddCommandFilter()
				{
					if(!this._commandFilter.Added)
					{
						this._vsTextView = this._editorAdaptersFactoryService.GetViewAdapter(this._textView);
						if(this._vsTextView != null)
						{
							IOleCommandTarget next;
							int hresult = this._vsTextView.AddCommandFilter(this._commandFilter, out next);
							if(hresult == Microsoft.VisualStudio.VSConstants.S_OK)
							{
								this._commandFilter.Added = true;

								if(next != null)
								{
									this._commandFilter.NextTarget = next;
								}
							}
						}
					}
				}

				/// <summary>
				/// Uses the view adapter saved by _AddCommandFilter; nothing happens if the adapter
				/// was never obtained.
				/// </summary>
				private void _RemoveCommandFilter()
				{
					if(this._vsTextView != null)
					{
						this._vsTextView.RemoveCommandFilter(this._commandFilter);
					}
				}

				/// <summary>
				/// An open popup is hidden first so that the layer never holds two copies. The
				/// adornment is tied to a span over the whole snapshot, and its canvas position is
				/// set by _RepositionAdornment when it loads and on each layout change.
				/// </summary>
				private void _ShowAdornment()
				{
					if(this._popupOpen) { this._HideAdornment(); }
					this._adornment.txtCurrentBuffer.Text = this._dataManager.CurrentDisplayBuffer;

					SnapshotSpan span = new SnapshotSpan(this._textView.TextSnapshot, 0, this._textView.TextSnapshot.Length);
					this._layer.AddAdornment(span, this._adornmentTag, this._adornment);
					this._popupOpen = true;
					this._commandFilter.PopupOpen = true;
					this._keyProcessor.PopupOpen = true;						
					
					this._ConnectControlEvents();
				}

				/// <summary>
				/// The flags are cleared before the adornment is removed. Removal can raise
				/// Unloaded, which runs _Hide_Processor again with the same result.
				/// </summary>
				private void _HideAdornment()
				{
					this._Hide_Processor();
					this._layer.RemoveAdornmentsByTag(this._adornmentTag);

				}

				private void _adornment_Loaded(object sender, RoutedEventArgs e)
				{
					try
					{
						this._RepositionAdornment();
					}
					catch (Exception ex)
					{
						Xout.LogExc(ex);
					}
				}

				private void _RepositionAdornment()
				{
					double actualHeight = this._adornment.ActualHeight;
					double actualWidth = this._adornment.ActualWidth;

					// Placed 5 px inside the bottom-right viewport corner, clamped so it never
					// goes above the top or left of the viewport.
					double top = this._textView.ViewportBottom - actualHeight - 5;
					if(top < this._textView.ViewportTop) { top = this._textView.ViewportTop; }

					double left = this._textView.ViewportRight - actualWidth - 5;
					if(left < this._textView.ViewportLeft) { left = this._textView.ViewportLeft; }

					System.Windows.Controls.Canvas.SetTop(this._adornment, top);
					System.Windows.Controls.Canvas.SetLeft(this._adornment, left);
				}

				/// <summary>
				/// Control events stay attached while markers are shown, so a caret move or an edit
				/// still clears the highlight.
				/// </summary>
				private void _Hide_Processor()
				{
					this._popupOpen = false;
					this._commandFilter.PopupOpen = false;
					this._keyProcessor.PopupOpen = false;

					if(!this._markersShown) { this._DisconnectControlEvents(); }
				}

				/// <summary>
				/// Covers the popup leaving the visual tree by other routes and keeps the flags in
				/// step.
				/// </summary>
				private void _adornment_Unloaded(object sender, RoutedEventArgs e)
				{
					try
					{
						this._Hide_Processor();
					}
					catch (Exception ex)
					{
						Xout.LogExc(ex);
					}
				}

				/// <summary>
				/// The flag prevents double subscription, which would run each handler twice per
				/// event.
				/// </summary>
				private void _ConnectControlEvents()
				{
					if(!this._controlEventsConnected)
					{
						this._controlEventsConnected = true;

						this._textView.Caret.PositionChanged += this.Caret_PositionChanged;
						this._textView.TextBuffer.Changing += this.TextBuffer_Changing;

						this._keyProcessor.KeyPressed += this._keyProcessor_KeyPressed;
						this._commandFilter.ControlKeyPressed += this._commandFilter_ControlKeyPressed;
					}
				}

				private bool _controlEventsConnected = false;
				private void _DisconnectControlEvents()
				{
					if(this._controlEventsConnected)
					{
						this._controlEventsConnected = false;

						this._textView.Caret.PositionChanged -= this.Caret_PositionChanged;
						this._textView.TextBuffer.Changing -= this.TextBuffer_Changing;

						this._keyProcessor.KeyPressed -= this._keyProcessor_KeyPressed;
						this._commandFilter.ControlKeyPressed -= this._commandFilter_ControlKeyPressed;
					}
				}

				/// <summary>
				/// Any caret move while these handlers are attached ends the popup and highlight,
				/// which is why the paste paths detach them first.
				/// </summary>
				private void Caret_PositionChanged(object sender, CaretPositionChangedEventArgs e)
				{
					try
					{
						this._HideAndClearMarker();
					}
					catch (Exception ex)
					{
						Xout.LogExc(ex);
					}
				}

				/// <summary>
				/// Any buffer change from outside this sink's own edits closes the popup and
				/// highlight in the same way.
				/// </summary>
				private void TextBuffer_Changing(object sender, TextContentChangingEventArgs e)
				{
					try
					{
						this._HideAndClearMarker();
					}
					catch (Exception ex)
					{
						Xout.LogExc(ex);
					}
				}
			}
		}
	}
}
