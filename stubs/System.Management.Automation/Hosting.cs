// Stands in for Windows PowerShell's hosting API (System.Management.Automation), which is not served for the
// .NET Framework: a small working replacement with only the members that src/ calls. Commands run through the
// cmdlets of the snap-ins that this assembly holds (ExchangeAdmin.cs holds the one that src/ loads).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Reflection;

namespace System.Management.Automation
{
	/// <summary>
	/// Wraps an object that a cmdlet wrote; Properties reads that object's public properties.
	/// </summary>
	public class PSObject
	{
		readonly object baseObject;

		public PSObject(object obj)
		{
			baseObject = obj;
			Properties = new PSMemberInfoCollection(obj);
		}

		public PSMemberInfoCollection Properties { get; }

		public override string ToString() => baseObject.ToString();
	}

	public class PSMemberInfoCollection
	{
		readonly object obj;

		internal PSMemberInfoCollection(object obj) { this.obj = obj; }

		/// <summary>
		/// The wrapped object's property of that name, case ignored; null when it has none.
		/// </summary>
		public PSPropertyInfo this[string name]
		{
			get
			{
				PropertyInfo property = obj.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
				return property == null ? null : new PSPropertyInfo(property, obj);
			}
		}
	}

	public class PSPropertyInfo
	{
		readonly PropertyInfo property;
		readonly object obj;

		internal PSPropertyInfo(PropertyInfo property, object obj)
		{
			this.property = property;
			this.obj = obj;
		}

		public object Value => property.GetValue(obj, null);
	}

	public struct SwitchParameter
	{
		public SwitchParameter(bool isPresent) { IsPresent = isPresent; }

		public bool IsPresent { get; }
	}

	public class PSArgumentException : ArgumentException
	{
		public PSArgumentException(string message) : base(message) { }
	}

	public class PSSnapInInfo
	{
		internal PSSnapInInfo(string name) { Name = name; }

		public string Name { get; }
	}

	/// <summary>
	/// A cmdlet: takes its parameters by name (switches as bools) and gives the objects that it writes.
	/// </summary>
	internal delegate IEnumerable<object> CmdletBody(IDictionary<string, object> parameters);

	/// <summary>
	/// A snap-in of this assembly; RunspaceConfiguration.AddPSSnapIn finds it by its Name.
	/// </summary>
	internal abstract class PSSnapIn
	{
		public abstract string Name { get; }

		/// <summary>
		/// The cmdlets by command name, case ignored.
		/// </summary>
		internal abstract IDictionary<string, CmdletBody> Cmdlets { get; }
	}
}

namespace System.Management.Automation.Runspaces
{
	public class PSSnapInException : Exception
	{
	}

	public class RunspaceConfiguration
	{
		internal readonly List<PSSnapIn> SnapIns = new List<PSSnapIn>();

		public static RunspaceConfiguration Create() => new RunspaceConfiguration();

		/// <summary>
		/// Adds the snap-in of that name among those this assembly holds; PSArgumentException for any other.
		/// </summary>
		public PSSnapInInfo AddPSSnapIn(string name, out PSSnapInException warning)
		{
			warning = null;
			PSSnapIn snapIn = typeof(PSSnapIn).Assembly.GetTypes()
				.Where(type => type.IsSubclassOf(typeof(PSSnapIn)) && !type.IsAbstract)
				.Select(type => (PSSnapIn)Activator.CreateInstance(type, true))
				.FirstOrDefault(candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase));
			if (snapIn == null)
			{
				throw new PSArgumentException("The Windows PowerShell snap-in '" + name + "' is not installed on this machine.");
			}
			SnapIns.Add(snapIn);
			return new PSSnapInInfo(snapIn.Name);
		}
	}

	public static class RunspaceFactory
	{
		public static Runspace CreateRunspace(RunspaceConfiguration runspaceConfiguration) => new Runspace(runspaceConfiguration);
	}

	public class Runspace
	{
		internal readonly RunspaceConfiguration Configuration;
		internal bool IsOpen;

		internal Runspace(RunspaceConfiguration configuration) { Configuration = configuration; }

		public void Open() { IsOpen = true; }

		public void Close() { IsOpen = false; }

		public Pipeline CreatePipeline() => new Pipeline(this);
	}

	public class Pipeline
	{
		readonly Runspace runspace;

		internal Pipeline(Runspace runspace) { this.runspace = runspace; }

		public Collection<Command> Commands { get; } = new Collection<Command>();

		/// <summary>
		/// Runs each command through the cmdlets of the runspace's snap-ins and gives what they write.
		/// A parameter without a value is a switch that is present; a SwitchParameter counts as its bool.
		/// </summary>
		public Collection<PSObject> Invoke()
		{
			if (!runspace.IsOpen)
			{
				throw new InvalidOperationException("The pipeline cannot be invoked because the runspace is not open.");
			}
			Collection<PSObject> results = new Collection<PSObject>();
			foreach (Command command in Commands)
			{
				CmdletBody cmdlet = null;
				if (!runspace.Configuration.SnapIns.Any(snapIn => snapIn.Cmdlets.TryGetValue(command.CommandText, out cmdlet)))
				{
					throw new InvalidOperationException("The term '" + command.CommandText + "' is not recognized as a cmdlet.");
				}
				Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
				foreach (CommandParameter parameter in command.Parameters)
				{
					object value = parameter.Value ?? true;
					parameters[parameter.Name] = value is SwitchParameter switchParameter ? switchParameter.IsPresent : value;
				}
				foreach (object output in cmdlet(parameters))
				{
					results.Add(new PSObject(output));
				}
			}
			return results;
		}
	}

	public class Command
	{
		public Command(string command) { CommandText = command; }

		public string CommandText { get; }

		public Collection<CommandParameter> Parameters { get; } = new Collection<CommandParameter>();
	}

	public class CommandParameter
	{
		public CommandParameter(string name) : this(name, null) { }

		public CommandParameter(string name, object value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; }

		public object Value { get; }
	}
}
