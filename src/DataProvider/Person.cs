/*
 * Plain data holder for a person's first name, last name, numeric gender and email.
 */
using System;
using System.ComponentModel.Composition;

namespace DataProvider
{
	public class Person
	{
		
		public string Firstname { get; set; }
		public string Lastname { get; set; }
		public int Gender { get; set; }
		public string Email { get; set; }
	}
}
