using System;
using Rewired;

internal partial class DeviceFilter {

	private const int EV_SYN = 0;
	private const int EV_KEY = 1;
	private const int EV_REL = 2;
	private const int EV_ABS = 3;
	private const int SYN_DROPPED = 3;
	private const int ABS_HAT0X = 16;
	private const int ABS_HAT3Y = 23;

	/// <summary>
	/// Reads every event pending on the node, as many at a time as _outputReports holds, and hands
	/// each to the element with its code. Events for codes the device did not report are skipped.
	/// </summary>
	private unsafe void Receive() {
		if(!IsDeviceOpen) return;
		while(true) {
			int byteCount;
			fixed(HidNativeApi.HidOutputReport* reports = _outputReports) {
				byteCount = LibC.Read(FileDescriptor, (IntPtr)reports, _outputReportsByteLength);
			}
			// The node is non-blocking, so -1 means nothing is pending.
			if(byteCount <= 0) return;
			int count = byteCount / _outputReportByteLength;
			float t = ReInput.realTime;
			for(int i = 0; i < count; i++) {
				HandleEvent(ref _outputReports[i], t);
			}
			if(count < _outputReports.Length) return;
		}
	}

	private void HandleEvent(ref HidNativeApi.HidOutputReport report, float t) {
		AxisInput axis;
		switch(report.Type) {
			case EV_SYN:
				// The kernel dropped events, so every state is read again.
				if(report.Code == SYN_DROPPED) SnapshotState();
				break;
			case EV_KEY:
				ButtonSource button;
				if(_rawButtonsById != null && _rawButtonsById.TryGetValue(report.Code, out button)) {
					button.UpdateValue(report.Value, t);
				}
				break;
			case EV_REL:
				if(_rawAxesById != null && _rawAxesById.TryGetValue(report.Code, out axis) && !axis.Settings.IsAbsolute) {
					axis.Advance(report.Value, t);
				}
				break;
			case EV_ABS:
				if(report.Code >= ABS_HAT0X && report.Code <= ABS_HAT3Y) {
					// A hat is kept under its X code; the odd code is its Y half.
					StickAngleSource hat;
					int hatCode = report.Code & ~1;
					if(_rawHatsById != null && _rawHatsById.TryGetValue(hatCode, out hat)) {
						hat.UpdateAxis(report.Value, report.Code - hatCode, t);
					}
				} else if(_rawAxesById != null && _rawAxesById.TryGetValue(report.Code, out axis) && axis.Settings.IsAbsolute) {
					axis.ResetState(report.Value, t);
				}
				break;
		}
	}
}
