/*
 * Turns a numeric result code from a registration or activation request into an exception with a
 * readable message, or returns quietly on success. Codes 1 to 101 are system errors, 200 to 204
 * are authorization or activation limits, and 400 and 401 are logon problems.
 */
using System;

namespace PelraRa
{
	public class Helper
	{
		public static void processRegistrationErrorCode(int err)
		{
			// Any code not listed, negatives included, falls through and returns without throwing,
			// just as 0 does.
			switch (err)
			{
				
				case 0: return;
				
				case 1: throw new Exception("System Error: Unable to parse XML package" );
				
				case 2: throw new Exception("System Error: Invalid parameters" );
				
				case 100:
					throw new Exception("System Error: Unable to process request" );
				
				case 101:
					throw new Exception("System Error: Unknown request type" );

				case 200:
					throw new Exception("Computer name specified already authorized. Please specify a different computer name." );
				
				case 201:
					throw new Exception("The number of authorized computer exceded. Please unauthorize one of the computers before authorizing this computer." );
				
				case 202:
					throw new Exception("Limit of mobile activations is exceeded" );

				case 203:
					throw new Exception("Unable to find the activation or the activation was disabled." );

				case 204:
					throw new Exception("The activation id does not match this computer. Please, register the client properly." );

				case 400:
					throw new Exception("Authentication information is required." );
				case 401:
					throw new Exception("Wrong logon or password." );
			}

		}
	}
}
