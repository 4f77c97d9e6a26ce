// Stand-in for the host configuration tool: the interfaces and enums of its navigator tree,
// kernel and user management that the plug-in uses, and one plain implementation of each, so
// that a program can build a tree with a relay behind an object and hand it to the plug-in.
using System;
using System.Collections;

using DRAVEVIO.PCM.Communication;
using DRAVEVIO.PCM.Data.EnumTypes;
using DRAVEVIO.PCM.PCMInterfaces.ProjectDataServer;

namespace DRAVEVIO.PCM.Data.EnumTypes
{
	public enum DataStructureObjectType
	{
		SUBSTATION,
		StationUnit,
		COMMUNICATION,
		SIRIOrganizer,
		IED
	}

	public enum Connection
	{
		VL
	}
}

namespace DRAVEVIO.PCM.PCMInterfaces.ProjectDataServer
{
	public interface IPCMDataStructureObject
	{
		DataStructureObjectType DataStructureObjectType { get; }
		bool HasProperty(string name);
		object GetPropertyValue(string name);
	}
}

namespace DRAVEVIO.PCM.PCMInterfaces
{
	public interface IPCMTool
	{
		string Name { get; }
	}

	public interface IPCMUserManagement : IPCMTool
	{
		string GetUserName();
	}

	public interface IPCMKernel
	{
		bool DebugModeEnabled { get; }
		IPCMTool GetToolDescriptorInstance(string name);
	}

	public interface IPCMNavigatorStructureObject
	{
		IPCMKernel Kernel { get; }
		IPCMDataStructureObject Dso { get; }
		string Caption { get; }
		IPCMNavigatorStructureObject GetParent();
	}

	//------------------------------------------------------------------
	// class NavigatorObject - an object of the navigator tree and its data
	//------------------------------------------------------------------
	public class NavigatorObject : IPCMNavigatorStructureObject, IPCMDataStructureObject
	{
		private NavigatorObject parent;

		public NavigatorObject(string caption, DataStructureObjectType type, NavigatorObject parent, IPCMKernel kernel, Relay relay)
		{
			Caption = caption;
			DataStructureObjectType = type;
			this.parent = parent;
			Kernel = kernel;
			Relay = relay;
			Properties = new Hashtable();
		}

		public string Caption { get; }
		public DataStructureObjectType DataStructureObjectType { get; }
		public IPCMKernel Kernel { get; }
		// The relay behind this object; the communication wrapper talks to it.
		public Relay Relay { get; }
		public Hashtable Properties { get; }
		public IPCMDataStructureObject Dso { get { return this; } }

		public IPCMNavigatorStructureObject GetParent()
		{
			return parent;
		}

		public bool HasProperty(string name)
		{
			return Properties.ContainsKey(name);
		}

		public object GetPropertyValue(string name)
		{
			return Properties[name];
		}

		public override string ToString()
		{
			return Caption;
		}
	}

	//------------------------------------------------------------------
	// class PCMKernel - the host's tools by name
	//------------------------------------------------------------------
	public class PCMKernel : IPCMKernel
	{
		private Hashtable tools = new Hashtable();

		public bool DebugModeEnabled { get; set; }

		public void Register(string name, IPCMTool tool)
		{
			tools[name] = tool;
		}

		// Unknown names give null.
		public IPCMTool GetToolDescriptorInstance(string name)
		{
			return (IPCMTool)tools[name];
		}
	}

	//------------------------------------------------------------------
	// class UserManagement - the "UMS" tool
	//------------------------------------------------------------------
	public class UserManagement : IPCMUserManagement
	{
		private string userName;

		public UserManagement(string userName)
		{
			this.userName = userName;
		}

		public string Name { get { return "UMS"; } }

		public string GetUserName()
		{
			return userName;
		}
	}
}
