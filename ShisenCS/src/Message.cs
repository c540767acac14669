/*
 * Looks up user-visible text by ordinal and keeps a simple queue of found tile moves.
 * Message.get_String takes text from ShisenDLL.ShisenNls in MyShisenWindow.currentLang when
 * MyShisenWindow.nlsON is set, and falls back to its own built-in English table if that call
 * throws. CList is a singly linked queue of Found nodes, chained through each node's Next field:
 * append adds at the tail and takeFirst removes from the head. Found captures one Board.Link,
 * meaning its two end coordinates, its tile value and four link path entries, so the move can sit
 * in the queue.
 */
namespace ShisenCS
{
	// Language independent message class

	class Message
	{
		/// <summary>
		/// The ordinal is both the language DLL's string id and the index into stringArray, so the
		/// two must list texts in the same order. An ordinal outside the table throws
		/// IndexOutOfRangeException on the fallback path, and the throw inside the catch block is
		/// not caught here.
		/// </summary>
		static public string get_String(int ordinal)
		{
			string returnValue;
			// The flag is read on every call, so switching language support on or off affects the
			// next lookup without any reset.
			if(MyShisenWindow.nlsON)
			{
				try
				{
					returnValue = getDLLString(ordinal);
				}
				catch
				{
					// Any exception from the DLL lookup, for any reason, sends the caller the
					// built-in English entry for the same ordinal instead.
					returnValue = stringArray[ordinal];
				}
			}
			else
			{
				returnValue = stringArray[ordinal];
			}
			return returnValue;
		}

		/// <summary>
		/// The language passed is whatever MyShisenWindow.currentLang holds at the moment of the
		/// call, not a value cached by this class.
		/// </summary>
		static private string getDLLString(int ordinal)
		{
			return ShisenDLL.ShisenNls.getString(ordinal, MyShisenWindow.currentLang);
		}

		/// <summary>
		/// An entry's position is its ordinal, so the empty and placeholder entries keep later
		/// positions fixed, and inserting or removing one would shift every later ordinal. Entries
		/// with braces are composite format strings: "in {0:D2}:{1:D2}:{2:D2}" formatted with 1, 5,
		/// 9 gives "in 01:05:09". readonly fixes only the array reference, so elements can still be
		/// reassigned.
		/// </summary>
		static public readonly string[] stringArray = {
			"The Shisen-Sho application for Windows",
			"Shisen for Windows by Daniel F Draviria",
			"STOP",
			"GO",
			"New",
			"Shisen-sho saved game",
			"Shisen-Sho backgroung",
			"Cheat mode",
			"Copyright Daniel F Draviria ",
			"This program file is corrupt, this may be caused by a virus or a download error, Press OK to stop operations, Cancel to continue.",
			"Copyright (C) Daniel F. Draviria 2000-2006",
			"Daniel F Draviria software",
			"Load board",
			"Save board as...",
			"Undo",
			"Redo",
			"Board size ++",
			"Board size --",
			"Get a hint",
			"Get a new board",
			"Is the board solvable ?",
			"Show high scores",
			"Use animated links",
			"Standard mode",
			"Gravity mode",
			"Fall mode",
			"Attraction mode",
			"Full screen / Windowed",
			"Message17",
			"Message18",
			"Message19",
			"",
			"",
			"",
			"Paused Game, Press \"Pause\" to Play",
			"SHISENTS.LST",
			"Do you want to suppress this list entry (the Bitmap will not be deleted) Yes/No",
			"Replace by Tile set Name in Tile set menu",
			"Replace by Tile set Author or origin",
			"Invalid tile set bitmap. Tile set must be a 256 color (8 bit) bitmap with 6 rows of 9 tiles",
			"The bitmap must be placed in the application directory",
			"You must set a name for the Tile set menu",
			"You must set the tile set author or origin",
			"[COMMENTS]\nThis is the list of external Tile Set bitmaps.\nBitmaps include 6 rows of 9 tiles\nEach tile has one pixel added on the left side and on the bottom side.\none tile is for green highlight, one for red and one for white.",
			"\nOne green tile is used for border and empty green place.\nThe bitmap is a 256 color bitmap.\nToo large bitmap may not work properly.\nBitmap number value must be placed between a question mark and a colon.\n \"BITMAPLIST\" lists bitmap",
			" files in the order you want them to appear in the menu\nafter resident and DLL bitmaps.\nEach line include an exclamation mark, bitmap file name, bitmap width, bitmap height, tile width, tile height\nbitmap name, bitmap author or origin",
			" and tile side color Red-Green-Blue values.\nEach string is terminated by a colon.\n \n",
			"[BITMAPNUMBER]\n!0:\n \n",
			"[BITMAPLIST] \n \n",
			"[END] \n",
			"Enter or select SHISEN   input file name ",
			"Enter output file name",
			"SHISEN   game load ",
			"SHISEN   file save as ... ",
			"Drive",
			"File",
			"Directory",
			"Ok",
			"Cancel",
			"Help",
			"     Standard Mode",
			"     Gravity Mode",
			"     Fall Mode",
			"     Attraction mode",
			"Open",
			"Type of file",
			"Standard",
			"Gravity",
			"Fall",
			"Attraction",
			"Use Ctrl-P or Pause",
			"to resume the game",
			"The program solver",
			"cannot solve this game",
			"Restart at the begining",
			"Failed to initiate open dialog",
			"Failed to display help panel.",
			"Cannot read the BITMAP file, it may be too big",
			"Cannot allocate enough memory for the bitmap",
			"Unsupported Bitmap type.\nYou must select an Windows/RLE supported bitmap. JPG are not supported.",
			"High scores for 14 * 6 board",
			"High scores for 18 * 8 board",
			"High scores for 24 * 12 board",
			"High scores for 26 * 14 board",
			"High scores for 30 * 16 board",
			"Select",
			"The program solver successfully",
			"solved this game",
			"Select this at the game begining",
			"Not available while playing",
			"Congratulations! You made it",
			"in {0:D2}:{1:D2}:{2:D2}",
			"I want to play with",
			"Ctrl-X and Ctrl-R to",
			"get a chance to win",
			"You  Lost !!!",
			"There are {0} moves !",
			"<All Files>",
			"Shisen tile set",
			"",
			"DEMO and ",
			"Demo mode",
			"Your time: {0:D2}:{1:D2}:{2:D2} Remain {3}/{4}",
			"",
			"",
			"",
			"",
			"",
			"",
			"Filename",
			"",
			"",
			"",
			"",
			"",
			"",
			"",
			"Shisen.exe is not Freeware or Shareware. It is licenced software.          ",
			"This SHISEN Software is owned by Daniel F Draviria .                          ",
			"You are granted a nonexclusive license to use this SHISEN Software         ",
			"solely for your own use.                The user shall not                 ",
			"commercially distribute, sublicense, resell, or otherwise transfer for any ",
			"consideration, or reproduce for any such purposes, the SHISEN software     ",
			"or any modification or derivation thereof, either alone or in conjunction  ",
			"with any other product or program.  Further, the user shall not modify the ",
			"SHISEN Software, other than for his own  use.                              ",
			"THE SHISEN SOFTWARE IS PROVIDED TO THE USER \"AS IS.\" THE AUTHOR          ",
			"MAKES NO WARRANTIES, EITHER EXPRESSED OR IMPLIED, WITH RESPECT TO          ",
			"THE SHISEN SOFTWARE AND/OR ASSOCIATED MATERIALS PROVIDED TO                ",
			"THE USER, INCLUDING BUT NOT LIMITED TO ANY WARRANTY OF MERCHANTABILITY,    ",
			"FITNESS FOR A PARTICULAR PURPOSE AND AGAINST INFRINGEMENT.                 ",
			"LIMITATION OF LIABILITY --THE AUTHOR SHALL NOT BE LIABLE FOR ANY CLAIMS OR ",
			"DAMAGES WHATSOEVER, INCLUDING PROPERTY DAMAGE, PERSONAL INJURY,            ",
			"INTELLECTUAL PROPERTY INFRINGEMENT, LOSS OF PROFITS, OR INTERRUPTION OF    ",
			"BUSINESS, OR FOR ANY SPECIAL, CONSEQUENTIAL OR INCIDENTAL DAMAGES,         ",
			"HOWEVER CAUSED, WHETHER ARISING OUT OF BREACH OF WARRANTY, CONTRACT,       ",
			"TORT (INCLUDING NEGLIGENCE), STRICT LIABILITY, OR OTHERWISE.               ",
			"You can only get this program from me http://shisen.example                ",
			"You have nothing to pay for this version                                   ",
			"",
			"&Files",
			"&Load game",
			"&Save game as ...",
			"Load &Background bitmap",
			"&Manage tile sets",
			"&Quit",
			"&Game",
			"&Undo\t Ctrl_ X",
			"&Redo\t Ctrl_ R",
			"Get random &hint\t Ctrl_ H",
			"Get &all hints\t Ctrl_ A",
			"&New game\t Ctrl_ N",
			"Res&tart game\t Ctrl_ S",
			"Re&start game and clear history\t Ctrl_ C",
			"&Paused game\t Ctrl_ P/Pause",
			"&Full Screen<->Restore\t F11/Escape",
			"Is game solvable?\t Ctrl_ I",
			"Is game solvable? (Slow Absolute)",
			"&High Scores\t Alt_F11",
			"&Demo mode",
			"&Setup",
			"D&isabled People",
			"&Activate mouse keyboard",
			"Si&ze",
			"14 x 6",
			"18 x 8",
			"24 x 12",
			"26 x 14",
			"30 x 16",
			"S&peed",
			"&Very fast",
			"&Fast",
			"&Medium",
			"&Slow",
			"Very S&low",
			"&Level",
			"&Easy",
			"&Medium",
			"&Hard",
			"&Disallow unsolvable games",
			"&Suppress 3D display",
			"&Animated link",
			"Suppress &beep",
			"Asama picture &Background",
			"&Gravity mode\t Ctrl_G",
			"&Fall mode\t Ctrl_F",
			"A&ttraction mode\t Ctrl_T",
			"&Use default background",
			"&Tile Sets",
			"&Tile Set",
			"&Wood tile set by Daniel F Draviria",
			"&Bone tile set by Daniel F Draviria",
			"Irina Allegrova by Jane Sample",
			"&Bone tile set by Daniel F Draviria",
			"&Help",
			"&Contents",
			"&License",
			"&About\t Alt_F12",
			"About Shisen-Sho",
			"OK",
			"Shisen",
			"ProductVersion",
			"OSVERSION",
			"This program has been written in",
			"English by Daniel F Draviria",
			"Running on:",
			"License information",
			"OK",
			"Enter your name for best score",
			"OK",
			" Please enter your name for the best score table",
			"&OK",
			"&Suppress",
			"Rank",
			"Name",
			"Time",
			"Size",
			"Mode",
			"Score",
			"&Stop",
			"&New game",
			"&Retry",
			"&Ok",
			"Manage external tile set",
			"Helv",
			"File name:",
			"Tile set name for the menu:",
			"Author or origin:",
			"Tile side color:",
			"Red:",
			"Green:",
			"Blue:",
			"&Add",
			"&Delete",
			"&Previous",
			"&Next",
			"&Cancel",
			"&Help",
			"&Save",
			"Shisen-Sho solitaire",

			"Display Changed",

			"Error %lu",
			"Unable to activate help",

			"EN English",
			"EN English",
			"Language",
		};
	}

	// Linked list class
	class CList
	{

		/// <summary>
		/// Head of the chain. Null means the queue is empty for takeFirst and append.
		/// </summary>
		private Found  FirstPtr;
		/// <summary>
		/// Set by both takeFirst and append, but no shown member reads it back.
		/// </summary>
		private Found  CurPtr;
		/// <summary>
		/// Node counter, kept alongside the chain: append sets it to 1 or increments it, and
		/// takeFirst decrements it.
		/// </summary>
		private int Count;

		public CList()
		{
			Count = 0;
			FirstPtr = null;
		}

		/// <summary>
		/// Removes and returns the head node; an empty queue gives null. Example: with A then B and
		/// Count 2, the call returns A, makes B the head and leaves Count at 1. If Count is already
		/// 0 while a head exists, the head is dropped and null is returned instead of the node.
		/// </summary>
		public Found takeFirst()
		{
			Found returnValue;
			if (FirstPtr == null)
			{
				CurPtr = null;
				return null;
			}
			returnValue = FirstPtr;
			CurPtr = FirstPtr.Next;
			
			// Count is decremented only while positive, so it never goes below zero.
			if(Count > 0)
				Count--;
			else
			{
				FirstPtr = null;
				return null;
			}

			FirstPtr = CurPtr;
			return returnValue;
		}

		/// <summary>
		/// Returns the counter field rather than walking the chain.
		/// </summary>
		public int count()
		{
			return Count;
		}

		/// <summary>
		/// Each append walks from the head to the tail, so adding n moves one at a time costs on
		/// the order of n squared steps. A null item is ignored.
		/// </summary>
		public void append(Found item)
		{

			if(item == null)
				return;

			if (FirstPtr == null) 
			{
				FirstPtr = item;
				// Clearing Next cuts off any chain the item was still attached to, so a Found can
				// belong to only one list at a time.
				item.Next = null;
				Count = 1;
				CurPtr = FirstPtr;
				return;
			}

			Found walkPtr = FirstPtr;

			// Walks until the node whose Next is null, which is the current tail.
			while(walkPtr.Next != null)
				walkPtr = walkPtr.Next;

			walkPtr.Next = item;
			item.Next = null;
			Count++;
			// CurPtr is left on the old tail, not on the item just added.
			CurPtr = walkPtr;
		}
	}

	// The available movements linked list
	public class Found
	{
		/// <summary>
		/// x1,y1 and x2,y2 are the two ends of the link and tile is its tile value, all copied from
		/// the Board.Link.
		/// </summary>
		public int x1,x2,y1,y2,tile;
		/// <summary>
		/// Always sized to four entries, which the constructor loop fills by index.
		/// </summary>
		public Board.LinkPath[] linkPath = new Board.LinkPath[4];
		/// <summary>
		/// The chaining field used by CList. A node placed in a CList gets its successor through
		/// this field.
		/// </summary>
		public Found Next;
		
		/// <summary>
		/// Copies the fields one by one. plink.linkPath must have at least four entries, or the
		/// loop throws IndexOutOfRangeException.
		/// </summary>
		public Found(Board.Link plink)
		{
			this.x1 = plink.x1;
			this.y1 = plink.y1;
			this.x2 = plink.x2;
			this.y2 = plink.y2;
			this.tile = plink.tile;
			Next = null;
			for (int i=0; i < 4; i++)
				this.linkPath[i] = plink.linkPath[i];
		}
	}
}
