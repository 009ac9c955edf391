/// <summary>
/// Keeps the latest integer state of one input axis, tagged by a key code, and maps it to a float,
/// usually in -1..1. The base holds the raw state and a flag that turns on at the first nonzero
/// value and never turns off. The factories build a default axis, a timed axis with an optional
/// range, or an absolute axis calibrated from a native record. ResetState and Advance store values
/// with a timestamp, and AxisValue reads them.
/// </summary>
internal abstract class InputEventBase
{
	public readonly int KeyCode;

	protected int StateValue;

	protected bool IsActive;

	public int CurrentState => StateValue;

	public bool Activated => IsActive;

	public InputEventBase(int keyCode)
	{
		KeyCode = keyCode;
	}
}
internal class AxisInput : InputEventBase
{
	public readonly AxisCalibration Settings;

	private readonly RangeConfig rangeConfig;

	private bool isTimed;

	private float lastUpdateTime;

	public bool IsTimed => isTimed;

	public float AxisValue
	{
		get
		{
			if (Settings.IsAbsolute)
			{
				// A value exactly at the calibrated zero returns 0 without scaling, even if Zero
				// is not the midpoint of Min..Max.
				if (StateValue == Settings.Zero)
				{
					return 0f;
				}
				return Rewired.Utils.MathTools.ValueInNewRange((float)StateValue, (float)Settings.Min, (float)Settings.Max, -1f, 1f);
			}
			if (isTimed)
			{
				int defaultValue = rangeConfig?.DefaultValue ?? 0;
				if (rangeConfig != null && rangeConfig.TimeoutSeconds > 0f)
				{
					// Reading can change state: once the timeout has passed since the last update,
					// the state falls back to the default.
					if (Rewired.ReInput.realTime > lastUpdateTime + rangeConfig.TimeoutSeconds)
					{
						StateValue = defaultValue;
					}
				}
				if (rangeConfig != null)
				{
					return Rewired.Utils.MathTools.ValueInNewRange((float)StateValue, (float)rangeConfig.Minimum, (float)rangeConfig.Maximum, -1f, 1f);
				}
				return StateValue;
			}
			return StateValue;
		}
	}

	private AxisInput(int keyCode, RangeConfig relInfo = null)
		: base(keyCode)
	{
		Settings = AxisCalibration.CreateEmpty();
		rangeConfig = relInfo;
		ResetState(0, Rewired.ReInput.realTime);
	}

	private AxisInput(int keyCode, NativeRecord absInfo)
		: base(keyCode)
	{
		Settings = (AxisCalibration)absInfo;
		ResetState(absInfo.Value, Rewired.ReInput.realTime);
	}

	public void ResetState(int value, float time)
	{
		StateValue = value;
		lastUpdateTime = time;
		if (!IsActive && value != 0)
		{
			IsActive = true;
		}
	}

	/// <summary>
	/// Relative updates add up, so state 3 with delta -5 gives -2.
	/// </summary>
	public void Advance(int delta, float time)
	{
		ResetState(StateValue + delta, time);
	}

	public static AxisInput CreateDefault(int keyCode)
	{
		return new AxisInput(keyCode, (RangeConfig)null);
	}

	public static AxisInput CreateTimed(int keyCode, RangeConfig relInfo)
	{
		AxisInput axisInput = new AxisInput(keyCode, relInfo);
		axisInput.isTimed = true;
		return axisInput;
	}

	public static AxisInput CreateAbsolute(int keyCode, NativeRecord absInfo)
	{
		return new AxisInput(keyCode, absInfo);
	}
}
