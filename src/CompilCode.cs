/*
 * Declares an internal class whose only member is an empty public constructor.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace PridaRen{
	using System.Net.Http;
	using System.Reflection.PortableExecutable;
	using System.Text.Json;

	internal class CompilCode { 
		public CompilCode ()
		{
		}



	}
}
