// Stand-in for Office: the Microsoft.Office.Core command bars and COM add-in list as Outlook hands them to
// an add-in (shape of the Office primary interop assembly, enum values as there), with working command
// bars whose button clicks raise Click.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
	public enum MsoButtonState
	{
		msoButtonUp = 0,
		msoButtonDown = -1,
		msoButtonMixed = 2
	}

	public enum MsoButtonStyle
	{
		msoButtonAutomatic = 0,
		msoButtonIcon = 1,
		msoButtonCaption = 2,
		msoButtonIconAndCaption = 3
	}

	public enum MsoControlType
	{
		msoControlButton = 1
	}

	public enum MsoBarPosition
	{
		msoBarLeft = 0,
		msoBarTop = 1,
		msoBarRight = 2,
		msoBarBottom = 3,
		msoBarFloating = 4
	}

	public interface _CommandBars
	{
		int Count { get; }
		CommandBar this[object Index] { get; }
		CommandBar Add(object Name, object Position, object MenuBar, object Temporary);
	}

	public interface CommandBars : _CommandBars
	{
	}

	public interface CommandBar
	{
		string Name { get; set; }
		MsoBarPosition Position { get; set; }
		int RowIndex { get; set; }
		int Left { get; set; }
		int Top { get; set; }
		bool Visible { get; set; }
		CommandBarControls Controls { get; }
		void Delete();
	}

	public interface CommandBarControls
	{
		int Count { get; }
		CommandBarControl this[object Index] { get; }
		CommandBarControl Add(object Type, object Id, object Parameter, object Before, object Temporary);
	}

	public interface CommandBarControl
	{
		string Caption { get; set; }
		string Tag { get; set; }
		string TooltipText { get; set; }
		bool Enabled { get; set; }
		bool Visible { get; set; }
		bool BeginGroup { get; set; }
		void Execute();
		void Delete(object Temporary);
	}

	public interface _CommandBarButton : CommandBarControl
	{
		MsoButtonStyle Style { get; set; }
		int FaceId { get; set; }
		MsoButtonState State { get; set; }
	}

	public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

	public interface _CommandBarButtonEvents_Event
	{
		event _CommandBarButtonEvents_ClickEventHandler Click;
	}

	public interface CommandBarButton : _CommandBarButton, _CommandBarButtonEvents_Event
	{
	}

	public interface COMAddIns
	{
		int Count { get; }
		COMAddIn Item(ref object Index);
	}

	public interface COMAddIn
	{
		string Description { get; set; }
		string ProgId { get; }
		object Object { get; set; }
	}

	// An explorer's command bars. Bars made here are kept for the session only.
	internal sealed class CommandBarsImpl : CommandBars
	{
		internal readonly List<CommandBarImpl> List = new List<CommandBarImpl>();

		// Raised when a bar or control is added, removed or changed (the host redraws the toolbars).
		internal event EventHandler Changed;

		internal void OnChanged()
		{
			EventHandler h = Changed;
			if (h != null)
			{
				h(this, EventArgs.Empty);
			}
		}

		public int Count { get { return List.Count; } }

		// By name or 1-based index; throws when there is no such bar.
		public CommandBar this[object Index]
		{
			get
			{
				string s = Index as string;
				if (s != null)
				{
					foreach (CommandBarImpl b in List)
					{
						if (string.Compare(b.Name, s, StringComparison.OrdinalIgnoreCase) == 0)
						{
							return b;
						}
					}
					throw new ArgumentException("Value does not fall within the expected range.");
				}
				int n = Convert.ToInt32(Index);
				if (n < 1 || n > List.Count)
				{
					throw new ArgumentException("Value does not fall within the expected range.");
				}
				return List[n - 1];
			}
		}

		// A new bar is hidden until Visible is set, as in Office.
		public CommandBar Add(object Name, object Position, object MenuBar, object Temporary)
		{
			// MenuBar and Temporary are ignored in this stub, unlike Office, where MenuBar set to
			// true makes the new bar replace the active menu bar.
			string name = Name as string;
			if (name == null)
			{
				name = "Custom " + (List.Count + 1);
			}
			foreach (CommandBarImpl b in List)
			{
				if (string.Compare(b.Name, name, StringComparison.OrdinalIgnoreCase) == 0)
				{
					throw new ArgumentException("Invalid procedure call or argument: a command bar with this name exists.");
				}
			}
			CommandBarImpl bar = new CommandBarImpl(this, name);
			if (Position != null && !(Position is System.Reflection.Missing))
			{
				bar.position = (MsoBarPosition)Convert.ToInt32(Position);
			}
			List.Add(bar);
			OnChanged();
			return bar;
		}
	}

	internal sealed class CommandBarImpl : CommandBar
	{
		internal readonly CommandBarsImpl Owner;
		private readonly CommandBarControlsImpl controls;
		private string name;
		internal MsoBarPosition position = MsoBarPosition.msoBarTop;
		private int rowIndex;
		private int left;
		private int top;
		private bool visible;

		internal CommandBarImpl(CommandBarsImpl owner, string name)
		{
			Owner = owner;
			this.name = name;
			controls = new CommandBarControlsImpl(this);
		}

		internal CommandBarControlsImpl ControlList { get { return controls; } }

		public string Name
		{
			get { return name; }
			set { name = value; Owner.OnChanged(); }
		}

		public MsoBarPosition Position
		{
			get { return position; }
			set { position = value; Owner.OnChanged(); }
		}

		public int RowIndex
		{
			get { return rowIndex; }
			set { rowIndex = value; Owner.OnChanged(); }
		}

		public int Left
		{
			get { return left; }
			set { left = value; Owner.OnChanged(); }
		}

		public int Top
		{
			get { return top; }
			set { top = value; Owner.OnChanged(); }
		}

		public bool Visible
		{
			get { return visible; }
			set { visible = value; Owner.OnChanged(); }
		}

		public CommandBarControls Controls { get { return controls; } }

		public void Delete()
		{
			Owner.List.Remove(this);
			Owner.OnChanged();
		}
	}

	internal sealed class CommandBarControlsImpl : CommandBarControls
	{
		private readonly CommandBarImpl bar;
		internal readonly List<CommandBarButtonImpl> List = new List<CommandBarButtonImpl>();

		internal CommandBarControlsImpl(CommandBarImpl bar)
		{
			this.bar = bar;
		}

		public int Count { get { return List.Count; } }

		// 1-based index or caption.
		public CommandBarControl this[object Index]
		{
			get
			{
				string s = Index as string;
				if (s != null)
				{
					foreach (CommandBarButtonImpl c in List)
					{
						if (c.Caption == s)
						{
							return c;
						}
					}
					throw new ArgumentException("Value does not fall within the expected range.");
				}
				int n = Convert.ToInt32(Index);
				if (n < 1 || n > List.Count)
				{
					throw new ArgumentException("Value does not fall within the expected range.");
				}
				return List[n - 1];
			}
		}

		// Only buttons (msoControlButton, the default) are made; Before is a 1-based position.
		public CommandBarControl Add(object Type, object Id, object Parameter, object Before, object Temporary)
		{
			// Id and Parameter are ignored, so this stub always makes a new blank custom button,
			// while Office adds the built-in control that the Id names.
			if (Type != null && !(Type is System.Reflection.Missing) && Convert.ToInt32(Type) != (int)MsoControlType.msoControlButton)
			{
				throw new ArgumentException("Only buttons can be added to this command bar.");
			}
			CommandBarButtonImpl b = new CommandBarButtonImpl(this);
			int pos = List.Count;
			if (Before != null && !(Before is System.Reflection.Missing))
			{
				pos = Math.Max(0, Math.Min(Convert.ToInt32(Before) - 1, List.Count));
			}
			List.Insert(pos, b);
			bar.Owner.OnChanged();
			return b;
		}

		internal void Remove(CommandBarButtonImpl b)
		{
			List.Remove(b);
			bar.Owner.OnChanged();
		}

		internal void OnChanged()
		{
			bar.Owner.OnChanged();
		}
	}

	internal sealed class CommandBarButtonImpl : CommandBarButton
	{
		private readonly CommandBarControlsImpl owner;
		private string caption = "";
		private string tag = "";
		private string tooltip;
		private bool enabled = true;
		private bool visible = true;
		private bool beginGroup;
		private MsoButtonStyle style = MsoButtonStyle.msoButtonAutomatic;
		private int faceId;
		private MsoButtonState state = MsoButtonState.msoButtonUp;
		private _CommandBarButtonEvents_ClickEventHandler click;

		internal CommandBarButtonImpl(CommandBarControlsImpl owner)
		{
			this.owner = owner;
		}

		public string Caption
		{
			get { return caption; }
			set { caption = value ?? ""; owner.OnChanged(); }
		}

		public string Tag
		{
			get { return tag; }
			set { tag = value ?? ""; }
		}

		// Office shows the caption when no tip is set.
		public string TooltipText
		{
			get { return tooltip ?? caption.Replace("&", ""); }
			set { tooltip = value; owner.OnChanged(); }
		}

		public bool Enabled
		{
			get { return enabled; }
			set { enabled = value; owner.OnChanged(); }
		}

		public bool Visible
		{
			get { return visible; }
			set { visible = value; owner.OnChanged(); }
		}

		public bool BeginGroup
		{
			get { return beginGroup; }
			set { beginGroup = value; owner.OnChanged(); }
		}

		public MsoButtonStyle Style
		{
			get { return style; }
			set { style = value; owner.OnChanged(); }
		}

		public int FaceId
		{
			get { return faceId; }
			set { faceId = value; owner.OnChanged(); }
		}

		public MsoButtonState State
		{
			get { return state; }
			set { state = value; owner.OnChanged(); }
		}

		// What a click does: raises Click when the button is enabled.
		public void Execute()
		{
			if (!enabled)
			{
				return;
			}
			_CommandBarButtonEvents_ClickEventHandler h = click;
			if (h != null)
			{
				bool cancelDefault = false;
				h(this, ref cancelDefault);
			}
		}

		public void Delete(object Temporary)
		{
			owner.Remove(this);
		}

		public event _CommandBarButtonEvents_ClickEventHandler Click
		{
			add { click += value; }
			remove { click -= value; }
		}
	}

	internal sealed class COMAddInsImpl : COMAddIns
	{
		internal readonly List<COMAddInImpl> List = new List<COMAddInImpl>();

		public int Count { get { return List.Count; } }

		// 1-based index or ProgId.
		public COMAddIn Item(ref object Index)
		{
			string s = Index as string;
			if (s != null)
			{
				foreach (COMAddInImpl a in List)
				{
					if (string.Compare(a.ProgId, s, StringComparison.OrdinalIgnoreCase) == 0)
					{
						return a;
					}
				}
				throw new ArgumentException("Value does not fall within the expected range.");
			}
			int n = Convert.ToInt32(Index);
			if (n < 1 || n > List.Count)
			{
				throw new ArgumentException("Value does not fall within the expected range.");
			}
			return List[n - 1];
		}

		internal COMAddInImpl Register(string progId, string description)
		{
			COMAddInImpl a = new COMAddInImpl(progId, description);
			List.Add(a);
			return a;
		}
	}

	internal sealed class COMAddInImpl : COMAddIn
	{
		internal COMAddInImpl(string progId, string description)
		{
			ProgId = progId;
			Description = description;
		}

		public string Description { get; set; }

		public string ProgId { get; private set; }

		public object Object { get; set; }
	}
}

