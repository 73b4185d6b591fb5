/*
 * Reflection helpers that reach the forms' private fields and protected handlers by name, so tests
 * can raise mouse, menu and context menu events as a user would. Other helpers start programs from
 * other projects and query the display with xdotool. Most UI helpers call Application.DoEvents
 * after acting, so queued work runs before the test checks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using GARRILIX.SimPanel;
using GARRILIX.SimPanel.GUI.Controls;
using GARRILIX.SimPanel.GUI.Controls.Base;
using GARRILIX.SimPanel.GUI.Forms;

namespace GARRILIX.Tests
{
	/// <summary>
	/// Drives the program's forms as mouse, keyboard and menus do, through their own handlers.
	/// </summary>
	static class Ui
	{
		const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		/// <summary>
		/// Walks from the runtime type up through its base types, matching only by name and number
		/// of arguments, and invokes the first match; with two overloads of the same count, the
		/// first one found is used.
		/// </summary>
		public static object Call(object target, string name, params object[] args)
		{
			for (Type t = target.GetType(); t != null; t = t.BaseType)
				foreach (MethodInfo m in t.GetMethods(All | BindingFlags.DeclaredOnly))
					if (m.Name == name && m.GetParameters().Length == args.Length)
						return m.Invoke(target, args);
			throw new MissingMethodException(target.GetType().Name, name);
		}

		/// <summary>
		/// Searches declared fields from the runtime type upward, so private fields of base classes
		/// are found too; the cast throws if the field's value is not a T.
		/// </summary>
		public static T Get<T>(object target, string name)
		{
			for (Type t = target.GetType(); t != null; t = t.BaseType)
			{
				FieldInfo f = t.GetField(name, All | BindingFlags.DeclaredOnly);
				if (f != null)
					return (T)f.GetValue(target);
			}
			throw new MissingFieldException(target.GetType().Name, name);
		}

		public static FormSimPanel Show(LaunchType launchType, string path)
		{
			FormSimPanel form = new FormSimPanel(launchType, path);
			form.Show();
			Application.DoEvents();
			return form;
		}

		public static RootPanel Root(FormSimPanel form)
		{
			return Get<RootPanel>(form, "m_rootPanel");
		}

		public static void Menu(Form form, string text)
		{
			Find(form.MainMenuStrip.Items, text).PerformClick();
			Application.DoEvents();
		}

		public static ToolStripItem Find(ToolStripItemCollection items, string text)
		{
			foreach (ToolStripItem item in items)
			{
				// Menu texts are compared with the & accelerator marks removed. The search goes
				// depth first through submenus and returns null when nothing matches, which makes
				// Menu throw.
				if (item.Text.Replace("&", "") == text)
					return item;
				ToolStripMenuItem menu = item as ToolStripMenuItem;
				ToolStripItem found = menu == null ? null : Find(menu.DropDownItems, text);
				if (found != null)
					return found;
			}
			return null;
		}

		public static void Mouse(Control control, string action, int x, int y, MouseButtons button = MouseButtons.Left)
		{
			// The action names the handler, such as OnMouseDown, OnMouseUp or OnMouseMove; the
			// event has one click and no wheel delta.
			Call(control, "OnMouse" + action, new MouseEventArgs(button, 1, x, y, 0));
		}

		/// <summary>
		/// Inserts a control through the menu and clicks it into place on the target panel.
		/// </summary>
		public static T Insert<T>(FormSimPanel form, string menu, Control target, int x, int y) where T : ControlBase
		{
			Menu(form, menu);
			// Menu leaves the new control in NewControl; moving and then pressing on the target
			// places it at x, y.
			T control = (T)form.NewControl;
			Mouse(target, "Move", x, y);
			Mouse(target, "Down", x, y);
			Application.DoEvents();
			return control;
		}

		/// <summary>
		/// Enters the control with the mouse, which makes it the active and hovered one.
		/// </summary>
		public static void Enter(Control control)
		{
			Call(control, "OnMouseEnter", EventArgs.Empty);
		}

		public static void ContextMenu(ControlBase control, int index)
		{
			ContextMenuStrip menu = Get<ContextMenuStrip>(control, "contextMenuStrip");
			Call(control, "contextMenuStrip_ItemClicked", menu, new ToolStripItemClickedEventArgs(menu.Items[index]));
			Application.DoEvents();
		}

		/// <summary>
		/// Starts a program from the build folder of another project of this repository.
		/// </summary>
		public static Process Run(string project, string program, string args, bool output)
		{
			// The test binary's folder becomes the other project's folder by swapping tests/bin
			// for project/bin; if the program is not there, the bare name is started instead.
			string folder = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine(project, "bin"));
			ProcessStartInfo info = new ProcessStartInfo(File.Exists(Path.Combine(folder, program)) ? Path.Combine(folder, program) : program, args);
			info.WorkingDirectory = folder;
			info.UseShellExecute = false;
			info.RedirectStandardOutput = output;
			// MONO_IOMAP=all is set for the child process so that Mono maps paths regardless of
			// case and slash direction.
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			return Process.Start(info);
		}

		/// <summary>
		/// Runs xdotool on the display, and answers its output.
		/// </summary>
		public static string XDoTool(string args)
		{
			Process xdotool = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true });
			// Output is read to the end before WaitForExit, so a full pipe cannot leave xdotool
			// and the test waiting on each other.
			string output = xdotool.StandardOutput.ReadToEnd();
			xdotool.WaitForExit();
			return output.Trim();
		}

		public static bool HasWindow(string title)
		{
			// Without anchors, the title is matched as a pattern anywhere in a window's name,
			// unlike the exact search in the HMI test.
			return XDoTool("search --name \"" + title + "\"") != "";
		}
	}
}
