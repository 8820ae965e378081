/*
 * Keeps a named layout of widget positions in two structures: a Hashtable by widget name for
 * lookup, and a LinkedList that gives the stacking order. Each WidgetLayout holds its own list
 * node, so it can be moved or removed without a search. Every member that touches them locks
 * tbl.SyncRoot. Changed moves a widget to the end of the list. Preserve writes the list order and
 * background to layouts\<Name>.xml under the application path, Load clears the layout and rebuilds
 * it from that file, and GenerateApply flattens it into a semicolon-separated string.
 */
using System;
using System.Collections;
using System.Xml;
using System.Collections.Generic;
using System.Windows.Forms;
		
namespace BelteNo
{
    public class WidgetsLayout
    {
        public string Name;
				
        public bool Contains(string WidgetName)
        {
            bool result;
            lock(tbl.SyncRoot)
            {
                result =(tbl.ContainsKey(WidgetName));
                    
            }
            return result;
            
        }
		
        Hashtable tbl=new Hashtable(10);
        /// <summary>
        /// The order of this list is the order Preserve writes and GenerateApply emits; the last
        /// node is the most recently changed widget.
        /// </summary>
        LinkedList<WidgetLayout> zIndex=new LinkedList<WidgetLayout>();
        public string BackgroundFile="";
        /// <summary>
        /// Emitted as the second field of GenerateApply's string; no code here changes it.
        /// </summary>
        public string set="0";
		
		
        public WidgetsLayout(string name)
        {
            Name=name;
        }

        /// <summary>
        /// Returns false when the widget was new and true when it already existed; in both cases it
        /// ends up last in zIndex with the given coordinates.
        /// </summary>
        public bool Changed(string WidgetName,string x,string y)
        {
            bool result=true;
            WidgetLayout tWC;
            lock(tbl.SyncRoot)
            {
                tWC=(WidgetLayout)tbl[WidgetName];
			
                if (tWC==null)
                {
                    result=false;
                    tWC=new WidgetLayout();
                    tbl[WidgetName]=tWC;
                    tWC.Name=WidgetName;
                    tWC.zIndexNode=zIndex.AddLast(tWC);
                }
                else
                {
                    // Removing and re-adding gives a new node, so the stored node must be
                    // replaced, or a later Remove would pass a node no longer in the list.
                    zIndex.Remove(tWC.zIndexNode);
                    tWC.zIndexNode=zIndex.AddLast(tWC);
                }
                tWC.X=x;
                tWC.Y=y;
            }
            return result;
        }

        public void Remove(string WidgetName)
        {
            WidgetLayout tWC;
            lock(tbl.SyncRoot)
            {
                tWC=(WidgetLayout)tbl[WidgetName];
                if (tWC!=null)
                {
                    tbl.Remove(WidgetName);
                    zIndex.Remove(tWC.zIndexNode);
                    // The node is cleared so the detached layout holds no link into the list.
                    tWC.zIndexNode=null;
                }
						
						
            }
        }
        public WidgetLayout Get(string WidgetName)
        {
		
	
            WidgetLayout tWC;
            lock(tbl.SyncRoot)
            {
                tWC=(WidgetLayout)tbl[WidgetName];
            }
            return tWC;
        }

        public void Preserve(string appPath)
        {
            lock(tbl.SyncRoot)
            {
                XmlTextWriter tWriter=null;
                try
                {
                    // For example, appPath "\App" and Name "Home" give "\App\layouts\Home.xml";
                    // the @ on appPath only marks a verbatim identifier. Any error is shown in a
                    // message box and not rethrown.
                    tWriter=new XmlTextWriter(@appPath+@"\layouts\"+Name+@".xml",System.Text.Encoding.UTF8);
                    tWriter.WriteStartDocument();
                    tWriter.WriteStartElement("Layout");
					
                    // Widgets are written in list order, so Load, which appends in file order,
                    // restores the same stacking.
                    foreach (WidgetLayout tLay in zIndex)
                    {
                        tWriter.WriteStartElement("WidgetLayout");
                        tWriter.WriteAttributeString("Name",tLay.Name);
                        tWriter.WriteAttributeString("X",tLay.X);
                        tWriter.WriteAttributeString("Y",tLay.Y);
						
                        tWriter.WriteEndElement();
                    }
                    // wallpaper
                    tWriter.WriteStartElement("Background");
                    tWriter.WriteAttributeString("FileName",BackgroundFile);
                    tWriter.WriteEndElement();
						
                    tWriter.WriteEndElement();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("WidgetLayout Error: "+ex.Message);
                }
                finally
                {
                    if (tWriter!=null)
                    {
                        tWriter.Close();
                    }
                }
					
            }
        }
		
        public bool Load(string appPath)
        {
			
            lock(tbl.SyncRoot)
            {
                // Each node is detached and its back-link cleared before the table is emptied, so
                // no old WidgetLayout keeps a node.
                if (zIndex.Count>0)
                {
                    while (zIndex.First!=null)
                    {
                        zIndex.First.Value.zIndexNode=null;
                        zIndex.RemoveFirst();
                    }
                    tbl.Clear();
                }
                // The layout has already been cleared here, so a missing file leaves it empty and
                // returns false.
                if (!System.IO.File.Exists(appPath+@"\layouts\"+Name+@".xml"))
                    return false;
					
                XmlTextReader tReader=null;
                try
                {
                    tReader=new XmlTextReader(@appPath+@"\layouts\"+Name+@".xml");
                    // With a null resolver, external resources referenced by the file are not
                    // fetched.
                    tReader.XmlResolver=null;
                    while (tReader.Read())
                    {
                        if (tReader.EOF)
                            break;
                        WidgetLayout tLay=new WidgetLayout();
                        if (tReader.Name=="WidgetLayout" && tReader.NodeType==XmlNodeType.Element)
                        {
                            tReader.MoveToAttribute("Name");
                            tLay.Name=tReader.Value;
                            tReader.MoveToAttribute("X");
                            tLay.X=tReader.Value;
                            tReader.MoveToAttribute("Y");
                            tLay.Y=tReader.Value;
                            tLay.zIndexNode=zIndex.AddLast(tLay);
                            // A repeated Name replaces the table entry, while the earlier entry
                            // stays in zIndex.
                            tbl[tLay.Name]=tLay;
                        }
                        else if (tReader.Name=="Background" && tReader.NodeType==XmlNodeType.Element)
                        {
                            tReader.MoveToAttribute("FileName");
                            this.BackgroundFile=tReader.Value;

                        }

                    }
                }
                catch
                {
                    // After a read error, the entries read so far stay in place and the method
                    // still returns true.
                    MessageBox.Show("Error reading "+appPath+@"\layouts\"+Name+@".xml");
						
                }
                finally
                {
                    if (tReader!=null)
                    {
                        tReader.Close();
					
                    }

                }
            }
            return true;
        }
		
        public string GenerateApply()
        {
            lock(tbl.SyncRoot)
            {
                // For example, background "bg.jpg", set "0" and widgets A(10,20) and B(5,6) give
                // "bg.jpg;0;A;10;20;B;5;6"; an empty background makes the string start with ";0".
                string s=BackgroundFile+";"+set;
                foreach (WidgetLayout tLay in zIndex)
                {
                    s+=";"+tLay.Name+";"+tLay.X+";"+tLay.Y;
                }
                return s;
            }
        }

    }

    /// <summary>
    /// Coordinates are kept as the strings that are read and written, and zIndexNode is the entry's
    /// node in its owner's list, or null once the entry is removed.
    /// </summary>
    public class WidgetLayout
    {
        public string X;
        public string Y;
        public string Name;
        public LinkedListNode<WidgetLayout> zIndexNode;
    }
}
