/*
 * Declares a callback that builds a string-keyed metadata dictionary for an FSRemote.
 */
using System.Collections.Generic;

namespace Fish
{
	public delegate Dictionary<string, object> MetadataProviderDelegate(FSRemote remote);

}
