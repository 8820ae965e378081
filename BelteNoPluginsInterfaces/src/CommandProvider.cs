/*
 * Declares the contracts between a host and its plugins: a command provider lists the Flash FS
 * commands it handles and receives them through DoFSCommand, gets its host container through a
 * write-only property, and has Initialize and Dispose methods. The container exposes the Flash
 * host, registry access, widget placement and widget events.
 */
using System.Windows.Forms;
using Microsoft.Win32;

namespace BelteNo.Plugins.Interfaces
{
	public interface ICommandsContainer
	{
		void SetWaiting(bool waiting);
		int CurrentLayoutSet { get; }
		AxShockwaveFlashObjects.AxShockwaveFlash FlashHost { get; }
		void RaiseEvent(string name, string param);
		object SynchRoot {get;}
		void DropWidget(string uniqueID, float x, float y);
		void DropWidget(string uniqueID, float x, float y, int frame);
		void CloseWidget(string uniqueID);
		void SetRegistryValue(RegistryKey k, string name, string value);
		RegistryKey GetRegistryKey(string path, bool writable);
		string AppPath {get;}
		bool IsOpen(string uniqueID);
		/// <summary>
		/// The bool result reports success, and the coordinates arrive through the out parameters
		/// rather than as a return value.
		/// </summary>
		bool CurrentCoords(string uniqueID, out float x, out float y);
		event WidgetEventHandler WidgetDropped;
		event WidgetEventHandler WidgetMoved;
		event WidgetEventHandler WidgetClosed;
	}
	public interface ICommandProvider
	{
		void DoFSCommand(string cmd, string arguments);
		string [] Commands {get;}
		ICommandsContainer Container {set;}
		void Initialize();
		void Dispose();
	}
	public interface IConfigurator
	{
		void Open(string AppPath);
		void Uninstalling(bool updating);
	}
}
