// Stand-in for the StringTemplate 2 library's C# port (namespace Antlr.StringTemplate), which no
// registry serves: only the members txnprof calls, handing the template work on to the served
// StringTemplate 4 port (Domemtech.StringTemplate4).
using System;
using System.IO;

namespace Antlr.StringTemplate {

	public class StringTemplateGroup {
		// The group's name is not used: templates are read from the program's folder.
		public StringTemplateGroup(String name) {
		}

		/// <summary>
		/// Reads the template file name.st from the program's own folder.
		/// </summary>
		public StringTemplate GetInstanceOf(String name) {
			String text = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".st"));
			return new StringTemplate(text);
		}
	}

	public class StringTemplate {
		private Antlr4.StringTemplate.Template st;

		public StringTemplate(String text) {
			st = new Antlr4.StringTemplate.Template(text, '$', '$');
		}

		// Setting a name again adds a value; the values render one after another.
		public void SetAttribute(String name, Object value) {
			st.Add(name, value);
		}

		public override String ToString() {
			return st.Render();
		}
	}
}
