/*
 * Builds an ExportModelReference for the model being exported, with a SHA-256 key for recognising
 * the same model later. Cloud members are reached through reflection, so a Revit API without them
 * falls through to the file branch. Cloud models are keyed by region, project GUID and model GUID.
 * Other models are keyed by their normalized visible path, using the central path when workshared.
 * Both keys include the Revit version number.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using ZENTANOR.Contracts.ExportHandoff;

namespace Rocks.ArrayFamilyByPath
{
    internal static class SmartExporterModelReference
    {
        internal static ExportModelReference Capture( Document document )
        {
            string revitVersion = document.Application.VersionNumber;
            PropertyInfo isInCloud = document.GetType().GetProperty( "IsModelInCloud" );
            // If the IsModelInCloud property is absent or false, the document is treated as
            // file-based.
            if( isInCloud != null && Convert.ToBoolean( isInCloud.GetValue( document, null ) ) )
            {
                MethodInfo getPath = document.GetType().GetMethod( "GetCloudModelPath", Type.EmptyTypes );
                object path = getPath == null ? null : getPath.Invoke( document, null );
                if( path == null )
                    throw new InvalidOperationException( "This Revit API cannot provide the cloud model launch reference." );
                string project = ReadGuid( path, "GetProjectGUID" );
                string model = ReadGuid( path, "GetModelGUID" );
                string region = ReadString( path, "Region", "CloudRegion" );
                // ReadGuid throws on a missing GUID itself. The region is checked here because
                // ReadString returns an empty string instead.
                if( string.IsNullOrWhiteSpace( region ) )
                    throw new InvalidOperationException( "The cloud region is unavailable in this Revit API. A stable cloud handoff cannot be created." );
                return new ExportModelReference( "AccCloudModel",
                    string.Empty,
                    region,
                    project,
                    model,
                    Hash( "ACC|" + region + "|" + project + "|" + model + "|R" + revitVersion ),
                    document.Title );
            }

            string visiblePath = document.PathName ?? string.Empty;
            if( document.IsWorkshared )
            {
                ModelPath central = document.GetWorksharingCentralModelPath();
                if( central != null )
                    visiblePath = ModelPathUtils.ConvertModelPathToUserVisiblePath( central );
            }
            // Example: a path of "C:/Jobs/a.rvt/ " is trimmed, gets backslashes, loses the
            // trailing one and is upper-cased. The result is "C:\JOBS\A.RVT|R" followed by the
            // version number.
            string equivalence = visiblePath.Trim().Replace( '/', '\\' ).TrimEnd( '\\' ).ToUpperInvariant() + "|R" + revitVersion;
            return new ExportModelReference( "NetworkFile",
                visiblePath,
                string.Empty,
                string.Empty,
                string.Empty,
                Hash( equivalence ),
                document.Title );
        }

        private static string ReadGuid( object path, string name )
        {
            MethodInfo method = path.GetType().GetMethod( name, Type.EmptyTypes );
            object value = method == null ? null : method.Invoke( path, null );
            // A missing method, a non-Guid result or Guid.Empty all throw with the method name.
            if( !( value is Guid ) || (Guid)value == Guid.Empty )
                throw new InvalidOperationException( "Cloud model identity is unavailable: " + name );
            return ((Guid)value).ToString( "D" );
        }

        /// <summary>
        /// Tries the property names in order and returns the first non-blank value. It returns an
        /// empty string when none exists or all are blank.
        /// </summary>
        private static string ReadString( object path, params string[] names )
        {
            foreach( string name in names )
            {
                PropertyInfo property = path.GetType().GetProperty( name );
                if( property == null ) continue;
                string value = Convert.ToString( property.GetValue( path, null ) );
                if( !string.IsNullOrWhiteSpace( value ) ) return value;
            }
            return string.Empty;
        }

        private static string Hash( string value )
        {
            using( SHA256 sha = SHA256.Create() )
            {
                StringBuilder builder = new StringBuilder();
                // Each hash byte becomes two lowercase hex digits, giving a 64-character key.
                foreach( byte item in sha.ComputeHash( Encoding.UTF8.GetBytes( value ) ) ) builder.Append( item.ToString( "x2" ) );
                return builder.ToString();
            }
        }
    }
}
