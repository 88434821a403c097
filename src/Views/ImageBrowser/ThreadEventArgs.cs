/*
 * Carries an integer thread ID as event data, set once at construction.
 */
using System;
using Microsoft.Xna.Framework.Media;
using System.Windows;

namespace PhotoBeamer.Views.ImageBrowser
{
	public class ThreadEventArgs : EventArgs
	{
        public int ThreadID { get; private set; }

		public ThreadEventArgs(int id)
		{
			ThreadID = id;
		}
	}
}
