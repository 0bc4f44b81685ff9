/*
 * Provides a Grasshopper component that registers a typed decision variable with its document's
 * runtime and outputs the value that runtime holds for it. Each solve reads key, name, type,
 * default, bounds and choices, validates them, registers a schema tagged with the component's
 * instance id, then outputs the active candidate value for the trimmed key or else the default.
 * Removing the component unregisters the variable by that id. A small record describes a port and
 * wraps itself as Grasshopper data.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Telretec.AltaVex.Protocol;

namespace Telretec.AltaVex.Grasshopper.Plugin;

/// <summary>
/// Identifies a port by document and component id, with definition, value and meshes as optional
/// payloads; Wrap boxes the record in a generic object wrapper so it can travel as Grasshopper
/// data.
/// </summary>
internal sealed record StudyPort( Guid DocumentId,
    Guid ComponentId,
    string Kind,
    string Name,
    StudyVariable? Definition = null,
    double? Value = null,
    IReadOnlyList<MeshData>? Meshes = null )
{
    public override string ToString() => $"Nexo {Kind}: {Name}";

    public GH_ObjectWrapper Wrap() => new( this );
}

public sealed class VariableDefinitionComponent : NexoComponent
{
    public VariableDefinitionComponent() : base(
        "Nexo Decision Variable",
        "NDecision",
        "Register a typed decision variable controlled by AltaVex.",
        "AltaVex",
        "Define" )
    {
    }

    public override Guid ComponentGuid => new Guid( "F9E7D4BF-06D4-47D1-AB3C-D241EC0D9E40" );

    /// <summary>
    /// Hidden exposure keeps the component off the toolbar panels.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.hidden;

    protected override System.Drawing.Bitmap? Icon => null;

    protected override void RegisterInputParams( GH_InputParamManager p )
    {
        p.AddTextParameter( "Key", "Key", "Stable machine-readable variable key.", GH_ParamAccess.item, "x1" );
        p.AddTextParameter( "Name", "Name", "Human-readable name.", GH_ParamAccess.item, "Variable" );
        p.AddTextParameter( "Type", "Type", "Continuous, Integer, Ordinal, Categorical, or Boolean.", GH_ParamAccess.item, nameof( Domain.VariableType.Continuous ) );
        p.AddGenericParameter( "Default", "Default", "Value used when no candidate is active.", GH_ParamAccess.item );
        p.AddNumberParameter( "Minimum", "Minimum", "Numeric lower bound.", GH_ParamAccess.item, 0 );
        p.AddNumberParameter( "Maximum", "Maximum", "Numeric upper bound.", GH_ParamAccess.item, 1 );
        p.AddTextParameter( "Choices", "Choices", "Ordered or categorical choices.", GH_ParamAccess.list );
        // Index 6 is Choices, the only optional input, so an unconnected list does not stop the
        // solve.
        p[ 6 ].Optional = true;
    }

    protected override void RegisterOutputParams( GH_OutputParamManager p )
    {
        p.AddGenericParameter( "Value", "Value", "Candidate value supplied by AltaVex.", GH_ParamAccess.item );
    }

    protected override void SolveInstance( IGH_DataAccess da )
    {
        // These locals start at the same defaults as the registered inputs, so any value that is
        // not overwritten by a read stays usable.
        string key = "x1", name = "Variable", type = nameof( Domain.VariableType.Continuous );
        IGH_Goo? dflt = null;
        double min = 0, max = 1;
        var choices = new List<string>();
        // If any of the first four inputs fails to read, the solve stops before registering
        // anything; Default has no registered fallback value, so it must be connected.
        if ( !da.GetData( 0, ref key ) || !da.GetData( 1, ref name ) || !da.GetData( 2, ref type ) || !da.GetData( 3, ref dflt ) )
        {
            return;
        }

        // Bounds and choices are read without checking the result, so absent data leaves 0, 1 and
        // an empty list.
        _ = da.GetData( 4, ref min );
        _ = da.GetData( 5, ref max );
        _ = da.GetDataList( 6, choices );
        // Parsing ignores case, so 'integer' matches Integer; an unknown name raises an error and
        // registers nothing.
        if ( !Enum.TryParse<Domain.VariableType>( type, true, out Domain.VariableType variableType ) )
        {
            AddRuntimeMessage( GH_RuntimeMessageLevel.Error, $"Unknown variable type '{type}'." );
            return;
        }

        // The blank check runs on the untrimmed key, but it also rejects whitespace-only keys, so
        // the trimmed key used below is never empty.
        if ( string.IsNullOrWhiteSpace( key ) )
        {
            AddRuntimeMessage( GH_RuntimeMessageLevel.Error, "Variable key is required." );
            return;
        }

        // Equal bounds pass, for example 2 and 2; only a maximum below the minimum, such as min 5
        // and max 3, is rejected.
        if ( max < min )
        {
            AddRuntimeMessage( GH_RuntimeMessageLevel.Error, "Maximum must be greater than or equal to minimum." );
            return;
        }

        // A component with no document has no runtime to register with, so it returns quietly
        // without output.
        GH_Document? document = OnPingDocument( );
        if ( document is null )
        {
            return;
        }

        // Registration runs on every solve and carries InstanceGuid, the id RemovedFromDocument
        // later uses to unregister.
        DocumentRuntime docRuntime = DocumentRuntimeRegistry.For( document );
        docRuntime.RegisterVariable( new ConnectorVariableSchema( key.Trim( ),
            name.Trim( ),
            variableType,
            min,
            max,
            choices,
            InstanceGuid ) );
        // A candidate value the runtime holds for the trimmed key wins; otherwise the default's
        // script value is output, or null if the default is null.
        object? value = docRuntime.TryGetCandidateValue( key.Trim( ), out object? candidate )
            ? candidate
            : dflt?.ScriptVariable( );
        _ = da.SetData( 0, value );
        // The message shows the parsed type in canonical casing, so an input of 'boolean' displays
        // as Boolean.
        Message = variableType.ToString( );
    }

    public override void RemovedFromDocument( GH_Document document )
    {
        // Unregisters by instance id, matching the id passed at registration, so the variable
        // leaves the document runtime with the component.
        DocumentRuntimeRegistry.For( document ).UnregisterVariable( InstanceGuid );
        base.RemovedFromDocument( document );
    }
}
