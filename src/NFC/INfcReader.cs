/*
 * NFC reader contract: Connect registers a byte-array tag callback and returns the Guid handle
 * that Disconnect takes.
 */
using System;

namespace MireVel.NFC {
	public interface INfcReader {
		bool IsEnabled();
		bool IsSupported();

		Guid Connect(Action<byte[]> onTagDiscovered);

		void Disconnect(Guid handle);
	}
}
