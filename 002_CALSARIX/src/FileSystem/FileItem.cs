using System;
using System.Collections.Generic;
using System.Linq;

namespace CALSARIX.FileSystem
{
	/// <summary>
	/// FileItem is a filesystem item - either a file or directory.
	/// 
	/// </summary>
	public class FileItem
	{
		private Dictionary<string, string> props;

		/// <summary>
		/// Constructs a new FileItem
		/// </summary>
		/// <param name="isDirectory">whether this is a directory</param>
		/// <param name="displayName">user-viewable name of the file</param>
		/// <param name="relativeUri">path relative to document root</param>
		/// <param name="lastModified">(optional) last modification time of this object</param>
		/// <param name="size">(optional) size of this object in bytes</param>
		public FileItem(Boolean isDirectory, String displayName, string relativeUri,
			string mimeType, Int64 lastModified, Int64 size) : this(isDirectory, displayName,
			relativeUri, mimeType, lastModified, size, null)
		{
		}

		/// <summary>
		/// Constructs a new FileItem
		/// </summary>
		/// <param name="isDirectory">whether this is a directory</param>
		/// <param name="displayName">user-viewable name of the file</param>
		/// <param name="relativeUri">path relative to document root</param>
		/// <param name="lastModified">(optional) last modification time of this object</param>
		/// <param name="size">(optional) size of this object in bytes</param>
		/// <param name="props">(optional) dictionary of free-form properties</param>
		public FileItem(Boolean isDirectory, String displayName, string relativeUri,
			string mimeType, Int64 lastModified, Int64 size, Dictionary<string, string> props)
		{
			IsDirectory = isDirectory;
			DisplayName = displayName;
			RelativeUri = relativeUri;
			MimeType = mimeType;
			LastModified = lastModified;
			Size = size;
			this.props = props;
		}

		/// <summary>
		/// Whether the item is a directory
		/// </summary>
		public Boolean IsDirectory { get; protected set; }

		/// <summary>
		/// Relative URI from document root. Do not include server
		/// URL, log on name, root path, etc
		/// </summary>
		public string RelativeUri { get; protected set; }

		/// <summary>
		/// MIME type of this item
		/// </summary>
		public string MimeType { get; protected set; }

		/// <summary>
		/// Last modified UNIX time of the item
		/// </summary>
		public Int64 LastModified { get; protected set; }

		/// <summary>
		/// Size of the item in bytes
		/// </summary>
		public Int64 Size { get; protected set; }

		/// <summary>
		/// Human-readable name of the item
		/// </summary>
		public string DisplayName { get; protected set; }

		/// <summary>
		/// Returns all the free-form property names
		/// </summary>
		/// <returns></returns>
		public string[] GetPropNames()
		{
			if (props == null)
			{
				return null;
			}
			return props.Keys.ToArray();
		}

		/// <summary>
		/// Returns a free-form property with the specified
		/// name, or null if not found
		/// </summary>
		/// <param name="propName"></param>
		/// <returns></returns>
		public string GetProp(string propName)
		{
			if (props == null || propName == null || !props.ContainsKey(propName))
			{
				return null;
			}
			return props[propName];
		}

		/// <summary>
		/// Returns a String representation of this object
		/// </summary>
		/// <returns>displayName</returns>
		public override String ToString()
		{
			return DisplayName;
		}

		/// <summary>
		/// Extract parent uri
		/// </summary>
		/// <returns>null if uri was root</returns>
		public static string GetParentUri(string uri)
		{
			if (uri.Equals("/"))
			{
				return null;
			}
			if (uri.EndsWith("/"))
			{
				uri = uri.Substring(0, uri.Length - 1);
			}
			int i = uri.LastIndexOf('/');
			if (i == -1)
			{
				return null;
			}
			if (i == 0)
			{
				return "/";
			}
			return uri.Substring(0, i);
		}

		/// <summary>
		/// Extract file name and extension from uri
		/// </summary>
		/// <param name="uri"></param>
		/// <returns>file name and extension if any, null if uri is root</returns>
		public static string GetFileNameAndExtension(string uri)
		{
			if (uri.Equals("/"))
			{
				return null;
			}
			int i = uri.LastIndexOf('/');
			if (i == -1 || i == uri.Length - 1) // last char? should not happen, but just in case
			{
				return null;
			}
			return uri.Substring(i + 1);
		}
	}
}
