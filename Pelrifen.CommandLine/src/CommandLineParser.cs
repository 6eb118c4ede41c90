/*
 * Builds command-line option definitions from attributed properties on one or more
 * parameter-object types, parses argument arrays into instances of those types, and prints
 * formatted help. The constructor reflects over each type's properties and sorts them with
 * PropertyComparer. It groups properties that share a parameter string into one Parameter, whose
 * SubParameters hold that option's successive values. Parse walks the arguments as a small state
 * machine: paramIndex -1 means the next argument must name an option, and any other value means it
 * fills that sub-parameter. Help output reuses the same definitions, sizing columns with
 * FormattedLength and wrapping text through AddLongString and WordWrap. Both parsing and help
 * depend on the dictionary and sorted list that the constructor fills once.
 */
using System.ComponentModel;
using Pelrifen.Modularity;
using IComponent = Pelrifen.Modularity.IComponent;

namespace Pelrifen.CommandLine;

/// <summary>
/// Parse never changes the fields, so one parser can handle many argument arrays; the per-call
/// state lives in locals.
/// </summary>
public sealed class CommandLineParser
{
	/// <summary>
	/// Used only by Parse, to check that exactly one instance of each configured type is passed.
	/// </summary>
	private readonly ICollection<Type> parameterObjectTypes;
	private readonly IDictionary<string, Tuple<Type, Parameter>> parameters = new Dictionary<string, Tuple<Type, Parameter>>();
	private readonly string? description;

	/// <summary>
	/// Named options in sorted order, for the help listing. The default parameter is kept out
	/// because it appears in the Usage line instead.
	/// </summary>
	private readonly IList<Parameter> sortedParameters;

	public CommandLineParser( params Type[] parameterObjectTypes )
	{
		this.parameterObjectTypes = parameterObjectTypes ??
		                            throw new ArgumentNullException( nameof( parameterObjectTypes ) );

		sortedParameters = new List<Parameter>();
		// Flattens every (type, property) pair and sorts the pairs; the sort is stable, so ties
		// keep their declaration order. At least one type is needed, because Aggregate has no seed
		// and throws on an empty sequence.
		foreach( var (type, descriptor) in
		          parameterObjectTypes
			          .Select( t => TypeDescriptor.GetProperties( t ).Cast<PropertyDescriptor>()
			                                      .Select( p => Tuple.Create( t, p ) ) )
			          .Aggregate( ( a, b ) => a.Concat( b ) )
			          .OrderBy( tp => tp.Item2, new PropertyComparer() ) )
		{
			// Properties without a ParameterAttribute are not command-line options.
			var pAttribute = descriptor.Attributes.OfType<ParameterAttribute>().FirstOrDefault();
			if( pAttribute == null )
			{
				continue;
			}

			// A null ParameterString marks the positional default parameter.
			var parameterName = pAttribute.ParameterString ?? "@default";
			// Index 0 starts a new option. Higher indexes add further values to the option already
			// registered under the same name.
			if( pAttribute.Index == 0 )
			{
				// For the default parameter the description moves onto the sub-parameter, so the
				// help prints it beside the placeholder in the Usage section.
				var isGlobal = pAttribute.ParameterString == null;
				var parameter = new Parameter
				                {
				                    Name = parameterName,
				                    Shortcut = pAttribute.Shortcut,
				                    Description = isGlobal ? string.Empty : descriptor.Description,
				                    Category = descriptor.Category,
				                    AllowMultipleValues = pAttribute.AllowMultipleValues
				                };
				parameter.SubParameters.Add( new SubParameter
				                             {
				                                 Placeholder = pAttribute.Placeholder,
				                                 Property = descriptor,
				                                 Description = isGlobal ? descriptor.Description : null
				                             } );
				// The first toolchain attribute found sets SpecialType. Later, that lets a Guid
				// property accept a component name.
				for( int i = 0; i < descriptor.Attributes.Count; i++ )
				{
					if( descriptor.Attributes[i] is InputToolchainAttribute )
					{
						parameter.SpecialType = typeof( IInputToolchain );
						break;
					}

					if( descriptor.Attributes[i] is OutputToolchainAttribute )
					{
						parameter.SpecialType = typeof( IOutputToolchain );
						break;
					}
				}

				// Names must be unique across all types, so the same name in two types throws.
				if( parameters.ContainsKey( parameterName ) )
				{
					throw new ArgumentException( "duplicate: " + parameterName );
				}

				parameters.Add( parameterName, Tuple.Create( type, parameter ) );
				if( isGlobal )
				{
					var attribute = TypeDescriptor.GetAttributes( type )[typeof( DescriptionAttribute )] as DescriptionAttribute;
					if( attribute != null )
					{
						description = attribute.Description;
					}
				}
				else
				{
					sortedParameters.Add( parameter );
				}
			}
			else
			{
				// An extra value must take the next free position: Index 1 is accepted only once
				// exactly one sub-parameter exists. It also needs a placeholder for the help text.
				// Otherwise a bare ArgumentException is thrown.
				if( parameters[parameterName].Item2.SubParameters.Count != pAttribute.Index ||
				    string.IsNullOrEmpty( pAttribute.Placeholder ) )
				{
					throw new ArgumentException();
				}

				parameters[parameterName].Item2.SubParameters.Add( new SubParameter
				                                                   {
				                                                       Placeholder = pAttribute.Placeholder,
				                                                       Property = descriptor,
				                                                       Description = descriptor.Description,
				                                                       IsOptional = pAttribute.IsOptional
				                                                   } );
			}
		}
	}

	/// <summary>
	/// Convenience overload for a single parameter object.
	/// </summary>
	public void Parse( IParameterObject obj, string[] args )
	{
		this.Parse( args, obj );
	}

	/// <summary>
	/// Values are written into the given objects as soon as each argument is read. If a
	/// ParsingException is thrown, the objects keep whatever was set before the failure.
	/// </summary>
	public void Parse( string[] args, params IParameterObject[] objs )
	{
		if( objs == null )
		{
			throw new ArgumentNullException( nameof( objs ) );
		}

		// instanceMap is keyed by runtime type. Two objects of one type therefore throw in
		// Dictionary.Add, and a subclass instance does not satisfy its base type in the check
		// below.
		if( objs.Length != this.parameterObjectTypes.Count )
		{
			throw new ArgumentException( null, nameof( objs ) );
		}

		var instanceMap = new Dictionary<Type, IParameterObject>( objs.Length );
		foreach( var obj in objs )
		{
			instanceMap.Add( obj.GetType(), obj );
		}

		if( this.parameterObjectTypes.Any( t => !instanceMap.ContainsKey( t ) ) )
		{
			throw new ArgumentException( null, nameof( objs ) );
		}

		// Records the options seen so far, so a repeat of a single-valued option can be rejected.
		var globals = new HashSet<Parameter>();

		// -1 means the next argument must be an option name. A value from 0 to n-1 means the next
		// argument fills that sub-parameter of parameter.
		var paramIndex = -1;
		Parameter? parameter = null;
		IParameterObject? parameterObj = null;
		for( var i = 0; i < args.Length; i++ )
		{
			var arg = args[i];
			// "--out" is long with the name "out", and "-o" is short with the shortcut "o". "--"
			// counts as short with the shortcut "-", and a lone "-" counts as a value.
			var isLongParameter = arg.Length > 2 && arg[0] == '-' && arg[1] == '-';
			var isShortParameter = !isLongParameter && arg.Length > 1 && arg[0] == '-';

			// The loop runs again on the same argument when an optional value is skipped or when a
			// bare value opens the default parameter. Every other path leaves with break.
			while( true )
			{
				if( paramIndex == -1 )
				{
					if( isLongParameter )
					{
						if( this.parameters.ContainsKey( arg[2..] ) )
						{
							parameterObj = instanceMap[this.parameters[arg[2..]].Item1];
							parameter = this.parameters[arg[2..]].Item2;
						}
						else
						{
							throw new ParsingException( "Unknown parameter \"" + arg[2..] + "\"." );
						}
					}
					else if( isShortParameter )
					{
						// Shortcuts are found by a linear search. A default KeyValuePair has a
						// null Key, which means no match.
						var kvp = this.parameters.FirstOrDefault( kvp => kvp.Value.Item2.Shortcut == arg[1..] );
						if( kvp.Key != null )
						{
							parameterObj = instanceMap[kvp.Value.Item1];
							parameter = kvp.Value.Item2;
						}
						else
						{
							throw new ParsingException( "Unknown parameter \"" + arg[1..] + "\"." );
						}
					}
					else
					{
						// A bare value opens the default parameter, which is allowed once unless
						// it takes multiple values; the assignment inside the condition sets
						// parameter. Continuing with paramIndex 0 then reads this same argument as
						// the first value.
						if( this.parameters.ContainsKey( "@default" ) &&
						    ( !globals.Contains( parameter = this.parameters["@default"].Item2 ) || parameter.AllowMultipleValues ) )
						{
							globals.Add( parameter );
							parameterObj = instanceMap[this.parameters["@default"].Item1];
						}
						else
						{
							throw new ParsingException( "Unexpected value \"" + arg + "\"." );
						}

						paramIndex = 0;
						continue;
					}

					// The HashSet holds references, so the same Parameter reached by its long name
					// and by its shortcut counts as one repeat.
					if( globals.Contains( parameter ) && !parameter.AllowMultipleValues )
					{
						throw new ParsingException(
							"Parameter \"" + ( isLongParameter ? arg[2..] : arg[1..] ) +
							"\" is specified more than once." );
					}

					globals.Add( parameter );

					// A bool first sub-parameter is a flag and consumes no value. paramIndex 0
					// becomes 1 after the increment below, so the next argument fills
					// sub-parameter 1. With only one sub-parameter, paramIndex resets to -1.
					var subParameter = parameter.SubParameters[0];
					if( subParameter.Property.PropertyType == typeof( bool ) )
					{
						paramIndex = 0;
						subParameter.Property.SetValue( parameterObj!, true );
						break;
					}

					// Each occurrence of a repeatable bool[] flag appends one true, so "-v -v"
					// yields [true, true].
					if( parameter.AllowMultipleValues && subParameter.Property.PropertyType == typeof( bool[] ) )
					{
						paramIndex = 0;
						var ba = ( (bool[]?)subParameter.Property.GetValue( parameterObj! ) ?? Array.Empty<bool>() )
						         .Concat( new[] { true } ).ToArray();
						subParameter.Property.SetValue( parameterObj!, ba );
						break;
					}

					// Becomes 0 after the increment, so the next argument fills the first
					// sub-parameter.
					paramIndex = -1;
					break;
				}
				else
				{
					var subParameter = parameter!.SubParameters[paramIndex];
					// An argument that looks like an option ends an optional value. Resetting to
					// -1 and continuing re-reads it as an option name. A required sub-parameter
					// takes it as a value instead.
					if( arg.Length > 1 && arg[0] == '-' && subParameter.IsOptional )
					{
						paramIndex = -1;
						continue;
					}

					// A string[] property on a single-valued option takes consecutive values until
					// one starts with '-'. i-- hands that argument back to the outer loop. For
					// example, "--files a b -x" stores ["a","b"] and then reads "-x" as an option.
					if( !parameter.AllowMultipleValues && subParameter.Property.PropertyType.IsArray &&
					    typeof( string ).Equals( subParameter.Property.PropertyType.GetElementType() ) )
					{
						var list = new LinkedList<string>();

						while( true )
						{
							if( arg.Length > 1 && arg[0] == '-' )
							{
								i--;
								break;
							}

							list.AddLast( arg );

							if( i >= args.Length - 1 )
							{
								break;
							}

							arg = args[++i];
						}

						subParameter.Property.SetValue( parameterObj!, list.ToArray() );
					}
					else
					{
						try
						{
							// Repeatable options grow their array by one per occurrence. An
							// existing array of length 2 is copied into a new one of length 3, and
							// the parsed value goes in at index 2.
							if( parameter.AllowMultipleValues )
							{
								var oldArray = (Array?)subParameter.Property.GetValue( parameterObj!
								                                   ) ??
								               Array.CreateInstance(
									               subParameter.Property.PropertyType.GetElementType()!,
									               0 );

								var newArray = Array.CreateInstance(
									subParameter.Property.PropertyType.GetElementType()!,
									oldArray.Length + 1 );

								Array.Copy( oldArray, newArray, oldArray.Length );
								newArray.SetValue( ParseString( subParameter.Property.PropertyType.GetElementType()!,
										arg, parameter.Name ),
									oldArray.Length );

								subParameter.Property.SetValue( parameterObj!, newArray );
							}
							else if( parameter.SpecialType != null &&
							         typeof( Guid ).Equals( subParameter.Property.PropertyType ) &&
							         typeof( IComponent ).IsAssignableFrom( parameter.SpecialType ) )
							{
								// Matches the argument case-insensitively against component names
								// with their spaces removed, the same names the help lists. When
								// several match, the first in name order wins, and its Id is
								// stored.
								var component = Components.AvailableComponents
								                          .Where( c => parameter.SpecialType.IsAssignableFrom( c.GetType() ) )
								                          .OrderBy( c => c.Name )
								                          .FirstOrDefault( c =>
									                          c.Name.ToLowerInvariant()
									                           .Replace( " ", string.Empty ) ==
									                          arg.ToLowerInvariant() );
								if( parameter.SpecialType.IsAssignableFrom( component!.GetType() ) )
								{
									subParameter.Property.SetValue( parameterObj!, component.Id );
								}
							}
							else
							{
								subParameter.Property.SetValue( parameterObj!,
									ParseString( subParameter.Property.PropertyType, arg, parameter.Name ) );
							}
						}
						catch
						{
							// Any failure, including a ParsingException already raised by
							// ParseString, is replaced by a message that names the argument and
							// the option.
							ThrowParsingException( parameter, arg, subParameter );
						}
					}

					break;
				}
			}

			// Moves to the next sub-parameter. After the last one, the parser goes back to
			// expecting an option name.
			paramIndex++;
			if( parameter == null || paramIndex == parameter.SubParameters.Count )
			{
				paramIndex = -1;
			}
		}

		// When the arguments run out mid-option, the remaining sub-parameters must all be
		// optional. The loop stops at the first required one, and reaching it before the end
		// throws.
		if( paramIndex != -1 )
		{
			for( ; paramIndex < parameter!.SubParameters.Count; paramIndex++ )
			{
				if( !parameter.SubParameters[paramIndex].IsOptional )
				{
					break;
				}
			}

			if( paramIndex != -1 && paramIndex != parameter.SubParameters.Count )
			{
				throw new ParsingException( "Error parsing arguments for \"" + parameter.Name +
				                            "\": unexpected end of command line." );
			}
		}
	}

	/// <summary>
	/// File and directory constructors can reject a path, and the exception is rewrapped with the
	/// option name. Enums must match a member name case-insensitively, which also rejects numeric
	/// text that Enum.Parse would take. Other types use their TypeConverter with the invariant
	/// culture, so "1.5" parses the same in any locale.
	/// </summary>
	private static object ParseString( Type type, string value, string parameterName )
	{
		if( typeof( FileInfo ).Equals( type ) )
		{
			try
			{
				return new FileInfo( value );
			}
			catch( Exception ex )
			{
				throw new ParsingException( "Invalid file name for parameter \"" + parameterName + "\": " +
				                            ex.Message );
			}
		}

		if( typeof( DirectoryInfo ).Equals( type ) )
		{
			try
			{
				return new DirectoryInfo( value );
			}
			catch( Exception ex )
			{
				throw new ParsingException( "Invalid path specified for parameter \"" + parameterName + "\": " +
				                            ex.Message );
			}
		}

		if( type.IsEnum )
		{
			if( !type.GetEnumNames().Contains( value, StringComparer.InvariantCultureIgnoreCase ) )
			{
				throw new ParsingException( "Invalid value specified for parameter \"" + parameterName + "\"." );
			}

			return Enum.Parse( type, value, true );
		}

		return TypeDescriptor.GetConverter( type ).ConvertFromInvariantString( value );
	}

	/// <summary>
	/// With several sub-parameters, the placeholder shows which value failed.
	/// </summary>
	private static void ThrowParsingException( Parameter parameter, string arg, SubParameter subParameter )
	{
		var formatString = "Error parsing \"{0}\" as argument for parameter \"{1}\".";
		if( parameter.Name == null )
		{
			formatString = "Error parsing \"{0}\" as \"{2}\".";
		}
		else if( parameter.SubParameters.Count > 1 )
		{
			formatString = "Error parsing \"{0}\" as argument \"{2}\" for parameter \"{1}\".";
		}

		throw new ParsingException( string.Format( formatString, arg, parameter.Name, subParameter.Placeholder ) );
	}

	/// <summary>
	/// Every piece is passed through ConsoleTextStream.CleanString before it is written. A
	/// non-empty command name suppresses the version banner and is shown after the executable name.
	/// </summary>
	public void PrintUsageInformation( string extraToolCommandName = "", string extraToolFriendlyName = "" )
	{
		this.BuildUsageInformation( s => Console.Write( ConsoleTextStream.CleanString( s ) ), extraToolCommandName, extraToolFriendlyName );
	}

	private static int FormattedLength( Parameter param )
	{
		return param.Name.Length + 2
		       + ( string.IsNullOrEmpty( param.Shortcut ) ? 0 : ( param.Shortcut.Length + 3 ) )
		       + param.SubParameters
		              .Where( sp => !string.IsNullOrEmpty( sp.Placeholder ) )
		              .Select( sp => sp.Placeholder!.Length + 3 + ( sp.IsOptional ? 2 : 0 ) )
		              .Sum();
	}

	/// <summary>
	/// All output goes through addString, so the layout does not depend on where the text ends up.
	/// </summary>
	private void BuildUsageInformation( Action<string> addString, string extraToolCommandName,
		string extraToolFriendlyName )
	{
		if( string.IsNullOrEmpty( extraToolCommandName ) )
		{
			// Reads the entry assembly's informational version. Indexing [0] requires that
			// attribute to be present.
			var version = ( (System.Reflection.AssemblyInformationalVersionAttribute)
				System.Reflection.Assembly.GetEntryAssembly()!
				      .GetCustomAttributes( typeof(
					      System.Reflection.AssemblyInformationalVersionAttribute ), false )[0] ).InformationalVersion;
			if( version == "unofficial" )
			{
				version += " build";
			}
			else
			{
				version = "version " + version;
			}

			addString( CommandLineHelper.ExecutableName + " is part of the Pelrifen Toolset, " + version + "." +
			           Environment.NewLine );
		}

		// Needs at least one named option, since Max throws on an empty sequence.
		var maxCommandLength = this.sortedParameters.Select( FormattedLength ).Max();
		// Banner width: the longest category, plus two spaces around it, plus ten dashes.
		var maxCategoryLength = this.sortedParameters.Select( p => p.Category.Length ).Max() + 2 + 10;

		// Falls back to 80 columns when the console reports a width of 0 or 1.
		var maxLineLength = Console.WindowWidth > 1 ? Console.WindowWidth : 80;
		// If the widest option fills a third of the line or more, each description goes on its own
		// line, indented 6. Otherwise descriptions sit in a column just after the right-aligned
		// options. At width 80, a widest option of 30 gives 90 >= 80, one-line mode; a widest
		// option of 20 gives a column at 22.
		var oneLine = maxCommandLength * 3 >= maxLineLength;
		var columns = oneLine ? 6 : maxCommandLength + 2;

		if( !string.IsNullOrEmpty( this.description ) )
		{
			if( !string.IsNullOrEmpty( extraToolFriendlyName ) )
			{
				addString( extraToolFriendlyName + ": " );
			}

			AddLongString( this.description, maxLineLength - 1, 0, 0, true, s => addString( s ) );
			addString( Environment.NewLine );
		}

		var hasParamHelp = false;

		addString( "Usage: " );
		addString( CommandLineHelper.ExecutableName );
		if( !string.IsNullOrEmpty( extraToolCommandName ) )
		{
			addString( " " + extraToolCommandName );
		}

		if( this.parameters.ContainsKey( "@default" ) )
		{
			foreach( var subParameter in this.parameters["@default"].Item2.SubParameters )
			{
				addString( " " );
				if( subParameter.IsOptional )
				{
					addString( "[" );
				}

				addString( "<" );
				addString( subParameter.Placeholder! );
				addString( ">" );
				if( subParameter.IsOptional )
				{
					addString( "]" );
				}

				hasParamHelp |= !string.IsNullOrEmpty( subParameter.Description );
			}
		}

		addString( " <parameters...>" + Environment.NewLine );
		if( hasParamHelp )
		{
			addString( Environment.NewLine );
			foreach( var subParameter in this.parameters["@default"].Item2.SubParameters )
			{
				if( !string.IsNullOrEmpty( subParameter.Description ) )
				{
					addString( "  " );
					addString( subParameter.Placeholder! );
					addString( ": " );
					// The first wrapped line is shortened by the placeholder length already
					// printed, and continuation lines are indented 4.
					AddLongString( subParameter.Description! + "", maxLineLength - 1, -subParameter.Placeholder!.Length,
						4, false, s => addString( s ) );
				}
			}
		}

		string? currentCategory = null;
		foreach( var param in this.sortedParameters )
		{
			// Options in this category are hidden from the help but are still parsed.
			if( param.Category == "__internal" )
			{
				continue;
			}

			// A change to an empty category prints only a blank line. A named category gets a
			// banner of dashes with the name centred.
			if( param.Category != currentCategory && string.IsNullOrEmpty( param.Category ) )
			{
				addString( Environment.NewLine );
				currentCategory = param.Category;
			}
			else if( param.Category != currentCategory )
			{
				// With maxCategoryLength 20 and "Output", " Output " is 8 characters.
				// PadLeft((20+6+2)/2 = 14) adds 6 dashes, and PadRight(20) adds 6 more.
				var s = ( " " + param.Category + " " ).PadLeft( ( maxCategoryLength + param.Category.Length + 2 ) / 2,
					'-' )
				                                      .PadRight( maxCategoryLength, '-' );
				addString( Environment.NewLine );
				addString( s );
				addString( Environment.NewLine );
				addString( Environment.NewLine );
				currentCategory = param.Category;
			}

			if( !oneLine )
			{
				// Pads on the left so that every option ends at the same column.
				addString( string.Empty.PadRight( maxCommandLength - FormattedLength( param ) ) );
			}

			if( !string.IsNullOrEmpty( param.Shortcut ) )
			{
				addString( "-" );
				addString( param.Shortcut! );
				addString( ", " );
			}

			addString( "--" );
			addString( param.Name );
			foreach( var subParameter in param.SubParameters )
			{
				if( !string.IsNullOrEmpty( subParameter.Placeholder ) )
				{
					addString( " " );
					if( subParameter.IsOptional )
					{
						addString( "[" );
					}

					addString( "<" );
					addString( subParameter.Placeholder! );
					addString( ">" );
					if( subParameter.IsOptional )
					{
						addString( "]" );
					}
				}
			}

			if( oneLine )
			{
				addString( Environment.NewLine );
			}
			else
			{
				addString( "  " );
			}

			// A single-value option prints its description here. A multi-value option prints its
			// description with the first sub-parameter in the loop below.
			if( param.SubParameters.Count == 1 )
			{
				AddLongString( param.Description + "", maxLineLength - 1, 0, columns, oneLine, s => addString( s ) );
			}

			for( var subParamIndex = 0; subParamIndex < param.SubParameters.Count; subParamIndex++ )
			{
				var subParameter = param.SubParameters[subParamIndex];

				// The first sub-parameter of a multi-value option carries the option's
				// description. Later sub-parameters are described only if they have both a
				// placeholder and a description.
				var describe = subParamIndex == 0 && param.SubParameters.Count > 1 ||
				               !string.IsNullOrEmpty( subParameter.Placeholder ) &&
				               !string.IsNullOrEmpty( subParameter.Description );

				// Enums, nullable enums and component Guids get a list of accepted values.
				Type? specialType = null;
				if( subParameter.Property.PropertyType.IsEnum )
				{
					specialType = subParameter.Property.PropertyType;
				}
				else if( subParameter.Property.PropertyType.IsGenericType &&
				         subParameter.Property.PropertyType.GetGenericTypeDefinition() == typeof( Nullable<> ) &&
				         subParameter.Property.PropertyType.GetGenericArguments()[0].IsEnum )
				{
					specialType = subParameter.Property.PropertyType.GetGenericArguments()[0];
				}
				else if( param.SpecialType != null && typeof( Guid ).Equals( subParameter.Property.PropertyType ) &&
				         typeof( IComponent ).IsAssignableFrom( param.SpecialType ) )
				{
					specialType = param.SpecialType;
				}

				if( !( !describe && specialType == null ) )
				{
					var descriptionStart = 0;
					if( subParamIndex != 0 )
					{
						addString( string.Empty.PadLeft( columns ) );
					}

					// Labels appear only when at least two sub-parameters count as documented by
					// HasDocs, so a lone documented value is not labelled.
					if( param.SubParameters.Count( sp => HasDocs( sp ) ) > 1
					) // there are at least two properly labeled parameters
					{
						if( !string.IsNullOrEmpty( subParameter.Placeholder ) )
						{
							addString( subParameter.Placeholder! );
							addString( ": " );
							descriptionStart = subParameter.Placeholder!.Length + 2;
						}

						if( !describe )
						{
							addString( Environment.NewLine );
						}
					}

					if( describe )
					{
						AddLongString( subParamIndex == 0 ? param.Description + "" : subParameter.Description + "",
							maxLineLength - 1, -descriptionStart,
							columns, false, s => addString( s ) );
					}

					if( specialType != null )
					{
						if( specialType.IsEnum )
						{
							var fieldInfos = specialType.GetFields();
							// Fields whose declaring type equals their field type are the enum's
							// members. When every member has a DescriptionAttribute, each member
							// gets its own line; otherwise a comma-separated list is printed.
							if( fieldInfos.Where( f => f.DeclaringType == f.FieldType )
							              .All( f => f.GetCustomAttributes( typeof( DescriptionAttribute ), false ).Any() )
							) // all fields have a description
							{
								foreach( var fieldInfo in fieldInfos.Where( f => f.DeclaringType == f.FieldType ) )
								{
									addString( string.Empty.PadLeft( columns ) );
									addString( "* " + fieldInfo.Name );
									addString( ": " );

									AddLongString(
										( fieldInfo.GetCustomAttributes( typeof( DescriptionAttribute ), false )[0] as
											DescriptionAttribute )?.Description!, maxLineLength - 1,
										-( fieldInfo.Name.Length + 2 ), columns + 2, false, s => addString( s ) );
								}
							}
							else
							{
								if( !describe )
								{
									addString(
										string.Empty.PadLeft( columns ) ); // the beginning will be padded with spaces
								}

								AddLongString( "Accepted values: " + fieldInfos.Where( f => f.DeclaringType == f.FieldType ).Select( f => f.Name ).Aggregate( ( a, b ) => a + ", " + b ),
									maxLineLength - 1, describe ? 0 : -descriptionStart, columns, describe,
									s => addString( s ) );
							}
						}
						else if( typeof( IComponent ).IsAssignableFrom( specialType ) )
						{
							// Uses the same filter, order and space-stripped names that Parse
							// accepts.
							var components = Components.AvailableComponents
							                           .Where( c => specialType.IsAssignableFrom( c.GetType() ) ).OrderBy( c => c.Name );

							if( !describe )
							{
								addString( string.Empty.PadLeft( columns ) ); // the beginning will be padded with spaces
							}

							AddLongString(
								"Accepted values: " + components.Select( c => c.Name.Replace( " ", string.Empty ) )
								                                .Aggregate( ( a, b ) => a + ", " + b ),
								maxLineLength - 1, describe ? 0 : -descriptionStart, columns, describe,
								s => addString( s ) );
						}
					}
				}
			}

			if( oneLine )
			{
				addString( Environment.NewLine );
			}
		}

		addString( Environment.NewLine );
	}

	/// <summary>
	/// A sub-parameter counts as documented when it has a placeholder and a description, or when
	/// its type is an enum or a nullable enum. Component Guids are not counted.
	/// </summary>
	private static bool HasDocs( SubParameter subParameter )
	{
		if( !string.IsNullOrEmpty( subParameter.Placeholder ) &&
		    !string.IsNullOrEmpty( subParameter.Description ) )
		{
			return true;
		}

		if( subParameter.Property.PropertyType.IsEnum )
		{
			return true;
		}

		if( subParameter.Property.PropertyType.IsGenericType &&
		    subParameter.Property.PropertyType.GetGenericTypeDefinition() == typeof( Nullable<> ) &&
		    subParameter.Property.PropertyType.GetGenericArguments()[0].IsEnum )
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Wraps the text to maxLineLength minus the indentation. A negative firstLineDeviation narrows
	/// the opening line for text already printed on it. Continuation lines are indented, and the
	/// first line is indented only when indentFirstLine is set.
	/// </summary>
	private static void AddLongString( string longString, int maxLineLength, int firstLineDeviation, int indentation,
		bool indentFirstLine, Action<string> addString )
	{
		var splitLines = WordWrap( longString, maxLineLength - indentation, firstLineDeviation );

		for( int i = 0; i < splitLines.Length; i++ )
		{
			if( indentFirstLine || i > 0 )
			{
				addString( string.Empty.PadLeft( indentation ) );
			}

			addString( splitLines[i] );
		}
	}

	/// <summary>
	/// Only spaces and tabs are break points.
	/// </summary>
	private static readonly char[] WordBoundaries = new[] { ' ', '\t' };

	/// <summary>
	/// Splits on existing newlines, then breaks each piece at the last space or tab within the
	/// limit and drops that space. Every output line ends with a newline, and empty input lines
	/// produce nothing. With a limit of 10, "alpha beta gamma" becomes "alpha" and "beta gamma".
	/// The deviation applies while firstLine stays true, which lasts until the first break.
	/// </summary>
	private static string[] WordWrap( string input, int columns, int firstLineDeviation = 0 )
	{
		var firstLine = true;
		var lines = input.Split( new[] { Environment.NewLine }, StringSplitOptions.None );
		var result = new List<string>();

		for( var i = 0; i < lines.Length; i++ )
		{
			var s = lines[i];
			while( s.Length > ( firstLine ? columns + firstLineDeviation : columns ) )
			{
				var lastIndex = WordBoundaries.Select( c =>
						s.Substring( 0, firstLine ? columns + firstLineDeviation : columns ).LastIndexOf( c ) )
				                              .Max();
				if( lastIndex < 0 )
				{
					// No boundary within the limit, so the word is cut at the limit itself.
					var cut = Math.Max( 1, firstLine ? columns + firstLineDeviation : columns );
					result.Add( s.Substring( 0, cut ) + Environment.NewLine );
					s = s[cut..];
					firstLine = false;
					continue;
				}

				result.Add( s.Substring( 0, lastIndex ) + Environment.NewLine );
				s = s[( lastIndex + 1 )..];
				firstLine = false;
			}

			if( s.Length > 0 )
			{
				result.Add( s + Environment.NewLine );
			}
		}

		return result.ToArray();
	}

	/// <summary>
	/// Used for bad user input during parsing; errors in the definitions raise ArgumentException in
	/// the constructor instead.
	/// </summary>
	public class ParsingException : Exception
	{
		public ParsingException( string message )
			: base( message )
		{
		}
	}

	/// <summary>
	/// One option, whose SubParameters holds its values in the order they are expected on the
	/// command line.
	/// </summary>
	private class Parameter
	{
		public string Name
		{
			get;
			set;
		} = null!;

		public string? Shortcut
		{
			get;
			set;
		}

		public string? Description
		{
			get;
			set;
		}

		public string Category
		{
			get;
			set;
		} = null!;

		public bool AllowMultipleValues
		{
			get;
			set;
		}

		public IList<SubParameter> SubParameters { get { return this.subParameters; } }

		/// <summary>
		/// Set to a toolchain interface type by the matching attribute, and null otherwise.
		/// </summary>
		public Type? SpecialType
		{
			get;
			set;
		}

		private readonly IList<SubParameter> subParameters = new List<SubParameter>();
	}

	/// <summary>
	/// One value slot, bound to the property that receives it.
	/// </summary>
	private class SubParameter
	{
		public string? Placeholder
		{
			get;
			set;
		}

		public string? Description
		{
			get;
			set;
		}

		public bool IsOptional
		{
			get;
			set;
		}

		public PropertyDescriptor Property
		{
			get;
			set;
		} = null!;
	}

	/// <summary>
	/// Orders by category, then by parameter string with null treated as empty, then by index.
	/// Properties without the attribute compare equal once their categories match.
	/// </summary>
	private class PropertyComparer : IComparer<PropertyDescriptor>
	{
		public int Compare( PropertyDescriptor? pdx, PropertyDescriptor? pdy )
		{
			if( ReferenceEquals( pdx, pdy ) )
			{
				return 0;
			}

			if( pdx == null )
			{
				return -1;
			}

			if( pdy == null )
			{
				return 1;
			}

			var result = string.Compare( pdx.Category, pdy.Category );
			if( result != 0 )
			{
				return result;
			}

			var xAttribute = (ParameterAttribute?)pdx.Attributes[typeof( ParameterAttribute )];
			if( xAttribute != null )
			{
				var yAttribute = (ParameterAttribute?)pdy.Attributes[typeof( ParameterAttribute )];
				if( yAttribute != null )
				{
					result = string.Compare( xAttribute.ParameterString ?? string.Empty,
						yAttribute.ParameterString ?? string.Empty );
					if( result != 0 )
					{
						return result;
					}

					return xAttribute.Index.CompareTo( yAttribute.Index );
				}
			}

			return 0;
		}
	}
}
