/*
 * Copies open issues of one source project from a local SQL Server database into a Team Foundation
 * work item store as new work items. Main reads the issue rows, maps each row's type, skips
 * unknown types and titles already present, then fills title, description, area, priority and
 * assignee through the set helpers. Only a valid item goes on to state, attachments, comments and
 * links, and those steps may call Save themselves, so the item is stored before Main's final Save.
 * The helpers share the static adapters, the comments command and the DataSet ds. Any exception
 * reaching Main's catch prints its message and ends the run.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.ComponentModel;
using System.Collections.Generic;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.Client;
using System.Text.RegularExpressions;
using System.IO;

namespace Gemini2TFS
{
    class Converter
    {
        /// <summary>
        /// Root folder for local attachment copies; each file lands in a subfolder named by
        /// projectGeminiCode and then the issue ID.
        /// </summary>
        private static string AttachmentsFolder = @"C:\Work\QA\Tools\Gemini2TFS\Attachments\";
        /// <summary>
        /// projectTfsName selects the project whose work item types are used, and together with
        /// area forms the root of every area path setArea assigns.
        /// </summary>
        private static string projectTfsName = "RadControls";
        private static string area = "RadGrid";

        /// <summary>
        /// Filters the source issue query and names the attachment subfolder.
        /// </summary>
        private static string projectGeminiCode = "RGRI";


        /// <summary>
        /// Shared adapters: issues fills the issue table once in Main, while issueComments is
        /// refilled for each issue by setComments.
        /// </summary>
        static SqlDataAdapter issues;
        static SqlDataAdapter issueComments;

        static SqlCommand sqlIssuesCommand = null;
        static SqlCommand sqlIssueCommentsCommand = null;

        /// <summary>
        /// Shared DataSet; addAttachments and addLinks replace it with a new instance, so
        /// setComments fills whichever instance is current.
        /// </summary>
        static DataSet ds;



        static void Main()
        {
            string tfsServer = GetServer();

            ArrayList filesFailed = new ArrayList();

            try
            {
                Console.WriteLine("Connecting to {0}...", tfsServer);
                TeamFoundationServer tfs = TeamFoundationServerFactory.GetServer(tfsServer);

                WorkItemStore store = (WorkItemStore)tfs.GetService(typeof(WorkItemStore));

                WorkItemTypeCollection issueTypes = store.Projects[projectTfsName].WorkItemTypes;

				// Each Fill opens and closes this connection as needed, and the finally block
				// disposes it when the loop ends or throws.
				SqlConnection DBconn = new SqlConnection(@"Data Source=.\SQLEXPRESS;AttachDbFilename=C:\Work\QA\Tools\Gemini2TFS\gemini.mdf;Integrated Security=True;Connect Timeout=30;User Instance=True");

                try
                {
                    // Closed issues and those whose summary contains Prometheus are left out; the
                    // project code is bound as a parameter.
                    sqlIssuesCommand = new SqlCommand(
	                        @"SELECT * FROM issuesview WHERE projcode=@ProjCode and statusdesc <> N'Closed' AND (NOT (summary LIKE '%Prometheus%'))", DBconn);
                    sqlIssuesCommand.Parameters.AddWithValue("@ProjCode", projectGeminiCode);

                    sqlIssueCommentsCommand = new SqlCommand(@"SELECT * FROM issuecomments WHERE issueid=@IssueID", DBconn);
                    sqlIssueCommentsCommand.Parameters.Add("@IssueID", SqlDbType.Int);

                    issues = new SqlDataAdapter(sqlIssuesCommand);
                    issueComments = new SqlDataAdapter(sqlIssueCommentsCommand);

                    ds = new DataSet();
                    issues.Fill(ds, "issuesview");

                    int i = 0;

                    // The loop keeps enumerating this table's rows even after the helpers replace
                    // ds, because the Rows collection is taken once before the loop starts.
                    foreach (DataRow issue in ds.Tables["issuesview"].Rows)
                    {
                        i++;

                        string issueType = mapItemType(issue);

                        // When the type is unknown, mapItemType returns an empty name; there is no
                        // work item type to make, so the issue is reported and skipped.
                        if (issueType.Length == 0)
                        {
                            Console.WriteLine("Skipped Gemini #{0}: unknown type '{1}'", issue["issueid"], issue["typedesc"]);
                            continue;
                        }

                        WorkItemType issueWorkItemType = issueTypes[issueType];

                        WorkItem newItem = new WorkItem(issueWorkItemType);

                        // Apostrophes in the summary are doubled so the title stays one quoted
                        // string in the query, e.g. Can't sort becomes Can''t sort.
                        string query = string.Format("Select ID, Title from Issue where ([Work Item Type] = '{0}') and (Title = '{1}')", issueType, Convert.ToString(issue["summary"]).Replace("'", "''"));

                        // An existing item of the same type and title counts as already migrated,
                        // so nothing is done for this issue.
                        if (store.Query(query).Count > 0)
                        {
                        } else
                        {

                            newItem.Title = Convert.ToString(issue["summary"]);

                            setDescription(newItem, issue);

                            setArea(newItem, issue);

                            setPriority(newItem, issue);

                            setAssignedTo(newItem, issue);

                            // An invalid item is never saved; each failing field's name, status
                            // and value are written to the console and the issue is left out.
                            if (!newItem.IsValid())
                            {

                                ArrayList badFields = new ArrayList();
                                foreach (Field f in newItem.Fields)
                                {

                                    if (!f.IsValid)
                                    {
                                        badFields.Add(f);
                                        Console.WriteLine("Invalid Field '{0}': {1}", f.Name, f.Status.ToString());
                                        Console.WriteLine("Current Value: '{0}'", f.Value);
                                        Console.WriteLine();
                                    }
                                }



                            } else
                            {
                                // A Resolved state, attachments, comments and links each call
                                // Save, so they are added only to an item that is valid.
                                setState(newItem, issue);

                                addAttachments(DBconn, newItem, issue);

                                setComments(newItem, issue);

                                addLinks(store, DBconn, newItem, issue);

                                // The final Save stores changes still pending, such as a Resolved
                                // state or link notes prepended to the description.
                                newItem.Save();
                            }
                        }   
                    }


                }
                finally
                {
                    if (DBconn != null) DBconn.Dispose();
                }

            }
            catch (Exception ex)
            {
                // Any exception, including a failed dictionary lookup in a helper, ends the whole
                // run here; items saved before it stay in the store.
                Console.WriteLine("Exception caught: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Both New Feature and Enhancement become Feature Request; any other name yields an empty
        /// string, which Main treats as a skip.
        /// </summary>
        private static string mapItemType(DataRow issue)
        {
            String typeDesc = Convert.ToString(issue["typedesc"]);

            switch (typeDesc)
            {
                case "Bug":
                    return "Bug";
                    
                case "New Feature":
                    return "Feature Request";

                case "Enhancement":
                    return "Feature Request";
                
                case "Task":
                    return "Task";

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Each comment is written to History and saved on its own, so every comment becomes a
        /// separate revision in the order of the fetched rows, reading On, the long date, the user
        /// name, commented : and then the text on the next line.
        /// </summary>
        private static void setComments(WorkItem item, DataRow issue)
        {
            sqlIssueCommentsCommand.Parameters["@IssueID"].Value = Convert.ToInt32(issue["IssueId"]);

            issueComments.Fill(ds, "issuecomments");

            foreach (DataRow comment in ds.Tables["issuecomments"].Rows)
            {
                DateTime date = Convert.ToDateTime(comment["created"]);
                string author = Convert.ToString(comment["username"]);

                item.History = string.Format("On {0}, {1} commented :{2} {3}", date.ToLongDateString(),author,Environment.NewLine, Convert.ToString(comment["comment"]));
                item.Save();
            }

            // Clearing keeps this issue's rows from being added to the next issue's history when
            // the same table is filled again.
            ds.Tables["issuecomments"].Clear();
        }


        /// <summary>
        /// Turns the HTML long description into plain text: line breaks and list items become new
        /// lines, then all tags are removed, then entities are decoded.
        /// </summary>
        private static void setDescription(WorkItem item, DataRow issue)
        {
            string description = Convert.ToString(issue["longdesc"]);

            description = Regex.Replace(description, "<br\\s*(/>|>)", Environment.NewLine);
            // A list item becomes a new line starting with a dash, e.g. <li>one<li>two gives -one
            // and -two on separate lines.
            description = Regex.Replace(description, "<li>", Environment.NewLine + "-");
            
            // The lazy match removes each tag up to its first closing bracket, including tags that
            // span lines.
            description = Regex.Replace(description, "<(.|\\n)*?>", string.Empty);

            description = Regex.Replace(description, "&nbsp;", " ");
            // Entities are decoded after tags are stripped, and &amp; last, so text such as
            // &lt;b&gt; or &amp;lt; that was escaped stays in the description as text.
            description = Regex.Replace(description, "&lt;", "<");
            description = Regex.Replace(description, "&gt;", ">");
            description = Regex.Replace(description, "&amp;", "&");

            // The description opens with the source issue number and reporter name ahead of the
            // cleaned text.
            item.Description = string.Format("Gemini #{0}\r\n Reported by {1}\r\n", Convert.ToInt32(issue["issueid"]), Convert.ToString(issue["reporteddesc"])) + description;
        }

        /// <summary>
        /// Two components share the Client-Side area and Core product maps to the area root; a
        /// component name not in the table throws KeyNotFoundException, which ends the run in Main.
        /// </summary>
        private static void setArea(WorkItem item, DataRow issue)
        {
            Dictionary<string, string> compnameToArea = new Dictionary<string, string>();

            compnameToArea.Add("Core product", projectTfsName + "\\" + area);
            compnameToArea.Add("Browser related", projectTfsName + "\\" + area + "\\Client-Side" );
            compnameToArea.Add("Property Builder, Design-Time support", projectTfsName + "\\" + area + "\\Design-Time" );
            compnameToArea.Add("Documentation", projectTfsName + "\\" + area + "\\Documentation");
            compnameToArea.Add("Client-side API & Events", projectTfsName + "\\" + area + "\\Client-Side");
            compnameToArea.Add("Online examples", projectTfsName + "\\" + area + "\\Examples");
            compnameToArea.Add("Skins", projectTfsName + "\\" + area + "\\Skins" );

            item.AreaPath = compnameToArea[Convert.ToString(issue["compname"])];
        }

        private static void setAssignedTo(WorkItem item, DataRow issue)
        {
		    Dictionary<string, string> TFSUserNames =
                new Dictionary<string, string>();

             // The empty name and the unassigned marker both map to the same fixed user.
             TFSUserNames.Add("", "John Doe");
             TFSUserNames.Add("* Unassigned *\t", "John Doe");

            // Only an empty name and the unassigned marker with its trailing tab are mapped; any
            // other assignee name is kept as it is.
            string assignee = Convert.ToString(issue["assigneddesc"]);
            item.Fields["Assigned To"].Value = TFSUserNames.GetValueOrDefault(assignee, assignee);
        }


        /// <summary>
        /// A Resolved issue is saved once as Active and then set to Resolved, so the item is
        /// created in Active and a later Save stores the state change. A status not in the table
        /// throws KeyNotFoundException.
        /// </summary>
        private static void setState(WorkItem item, DataRow issue)
        {

            Dictionary<string, string> statusDescToState = new Dictionary<string, string>();

            statusDescToState.Add("Open", "Active");
            statusDescToState.Add("In Progress", "Active");
            statusDescToState.Add("For Verification", "Resolved");
            statusDescToState.Add("Reopened", "Active");
            statusDescToState.Add("Postponed", "Active");

            string state = statusDescToState[Convert.ToString(issue["statusdesc"])];

            switch (state)
            {
                case "Active": 
                    item.Fields["State"].Value = "Active";
                    break;
                case "Resolved":
                    item.Fields["State"].Value = "Active";
                    item.Save();
                    item.Fields["State"].Value = "Resolved";
                    break;
            }
        }


        private static void setTriage(WorkItem item, DataRow issue)
        {
        }

        /// <summary>
        /// Only bugs get a priority: Show Stopper and Major give 1, Minor 2, Trivial 3, while other
        /// types keep the default. An unknown priority name throws.
        /// </summary>
        private static void setPriority(WorkItem item, DataRow issue)
        {
            if ("Bug".Equals(Convert.ToString(issue["typedesc"])))
            {
				
						Dictionary<string, string> bugPriority = new Dictionary<string, string>();

						bugPriority.Add("Minor", "2");
						bugPriority.Add("Show Stopper", "1");
						bugPriority.Add("Major", "1");
						bugPriority.Add("Trivial", "3");

                        item.Fields["Priority"].Value = Convert.ToInt32(bugPriority[Convert.ToString(issue["prioritydesc"])]);

            }
        }

        private static void setActivatedBy(WorkItem item, DataRow issue)
        {
            item.Fields["Activated By"].Value = Convert.ToString(issue["reporteddesc"]);
        }

        /// <summary>
        /// The ?? fallback makes server non-null, so the prompt loop runs only when the value trims
        /// to empty, such as a variable set to spaces, and it repeats until a non-blank line is
        /// read.
        /// </summary>
        private static string GetServer()
        {
            string server = Environment.GetEnvironmentVariable("TEAM_FOUNDATION_SERVER_NAME") ?? "http://tfs.example:8082";
            if (server != null)
            {
                server = server.Trim();
            }
            while (server == null || server.Length == 0)
            {
                Console.WriteLine("Please enter your Team Foundation Server Name,\nor you can set it in TEAM_FOUNDATION_SERVER_NAME environment variable:");
                server = Console.ReadLine();
                server = server.Trim();
            }
            return server;
        }

        /// <summary>
        /// Fetches the issue's attachments, again only if the issue is not Closed, writes each to a
        /// local file, then attaches that file and saves the item once per attachment.
        /// </summary>
        private static void addAttachments(SqlConnection conn, WorkItem item, DataRow issue)
        {
            
            string issueID = Convert.ToString(issue["IssueId"]);

            string sqlIssueAttachmentsCommand =  @"SELECT issueattachments.thefilename, issueattachments.contentlength, issueattachments.filecontent FROM issueattachments INNER JOIN issuesview ON issuesview.issueid = issueattachments.issueid WHERE (issuesview.statusdesc <> N'Closed') AND (issuesview.issueid = @IssueID)";

            SqlCommand sqlIssueAttachments = new SqlCommand(sqlIssueAttachmentsCommand, conn);
            sqlIssueAttachments.Parameters.AddWithValue("@IssueID", issueID);

            SqlDataAdapter issueAttachments = new SqlDataAdapter(sqlIssueAttachments);

            ds = new DataSet();
    
            issueAttachments.Fill(ds, "issueattachments");

            foreach (DataRow attachment in ds.Tables["issueattachments"].Rows)
                {
                    String fileName = Convert.ToString(attachment["thefilename"]);

                    string fileNameOnly = GetFileNameFromPath(fileName);

                    int contentLength = Convert.ToInt32(attachment["contentlength"]);
                    byte[] fileContent = (System.Byte[])attachment["filecontent"];

                    // For issue 42 the folder is AttachmentsFolder followed by RGRI\42, created on
                    // first use.
                    string dir = AttachmentsFolder + projectGeminiCode + @"\" + issueID;

                    DirectoryInfo directory = new DirectoryInfo(dir);

                    if (!directory.Exists)
                    {
                        directory.Create();
                    }

                    //To write the file to disk

                    string newFile = dir + @"\" + fileNameOnly;

                    // FileMode.Create overwrites any earlier file with this name.
                    FileStream fs = new FileStream(newFile, FileMode.Create,System.IO.FileAccess.Write);

                    BinaryWriter Writer = new BinaryWriter(fs);

                    Writer.Write(fileContent);

                    Writer.Flush();
                    Writer.Close();
                    fs.Close();

                    // and now add it to TFS

                    Attachment newAttachment = null;
                    try
                    {
                        // A failure to attach is logged and the attachment taken off the item, so
                        // the issue still migrates without that file.
                        newAttachment = new Attachment(newFile, "");


                        item.Attachments.Add(newAttachment);

                        item.Save();
                    }
                    catch (Exception ex)
                    {
                        item.Attachments.Remove(newAttachment);
                        Console.WriteLine("Error adding attachment to WorkItem " + item.Id + ": " + ex.Message);
                    }
                    
                }

                ds.Tables["issueattachments"].Clear();
        }

        /// <summary>
        /// Relates this item to items already in the store whose title matches a linked source
        /// issue; when none matches, the linked issue number is prepended to the description, which
        /// Main's final Save stores.
        /// </summary>
        private static void addLinks(WorkItemStore store, SqlConnection conn, WorkItem item, DataRow issue)
        {
            // if the other one is in the db tfs issue get id and link.

            string issueID = Convert.ToString(issue["IssueId"]);

            // The subquery is compared with IN, so an issue may have any number of links.
            string sqlIssueLinksCommand = @"SELECT     issueid AS OtherIssueID, summary AS Title FROM         issuesview WHERE     (issueid IN (SELECT     issuelinks.otherissueid   FROM          issuelinks LEFT OUTER JOIN issuesview AS issuesview_1 ON issuelinks.issueid = issuesview_1.issueid   WHERE      (issuesview_1.issueid = @IssueID)))";

            SqlCommand sqlIssueLinks = new SqlCommand(sqlIssueLinksCommand, conn);
            sqlIssueLinks.Parameters.AddWithValue("@IssueID", issueID);

            SqlDataAdapter issueLinks = new SqlDataAdapter(sqlIssueLinks);

            ds = new DataSet();

            issueLinks.Fill(ds, "issuelinks");

            foreach (DataRow link in ds.Tables["issuelinks"].Rows)
            {
                string linkedItemTitle = Convert.ToString(link["Title"]);

                string query = string.Format("Select ID, Title from Issue where (Title = '{0}')",linkedItemTitle.Replace("'","''"));

                // The title match ignores type, and the first result is used when several items
                // share a title. Issues migrate in row order, so a link to an issue not yet
                // created gets the description note instead.
                if (store.Query(query).Count > 0)
                {
                    WorkItem matchingItem = store.Query(query)[0];

                    RelatedLink myRelatedLink = new RelatedLink(matchingItem.Id);

                    item.Links.Add(myRelatedLink);

                    item.Save();
                }
                else
                {
                    string id = Convert.ToString(link["OtherIssueID"]);
                    item.Description = string.Format("Issue is linked to Gemini ID #{0}\r\n", id) + item.Description;
                }
            }
        }

        /// <summary>
        /// Keeps the text after the last backslash, e.g. C:\docs\a.png gives a.png; with no
        /// backslash LastIndexOf gives -1 and the whole name is returned.
        /// </summary>
        private static string GetFileNameFromPath(string filePath)
        {
            int startPos = filePath.LastIndexOf('\\');

            return filePath.Substring(startPos + 1);
        }
    }
}
