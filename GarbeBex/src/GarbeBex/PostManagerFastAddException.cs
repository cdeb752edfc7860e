/*
 * An ApplicationException subtype carrying no message or data beyond its type.
 */
using System;

namespace GarbeBex
{
    public class PostManagerFastAddException : ApplicationException
	{
        public PostManagerFastAddException()
		{
        }
	}
}
