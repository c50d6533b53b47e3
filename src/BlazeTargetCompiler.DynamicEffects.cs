using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml;
using System.Xml.XPath;


using TELTATRO.AppKit;
using TELTATRO.CatapultCompilerKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlKit;
using System.Xml.Linq;
namespace TELTATRO.CatapultCompilerBlazeKit
{
	public partial class BlazeTargetCompiler : PrinterBasedTargetCompiler
	{
		/// <summary>
		/// Determines the video type (used to select the player) using the URL file extension as a cue.  This could
		/// use some work, since OGG videos can also be standard html5 with flash fallback. 
		/// </summary>
		/// <param name="url"></param>
		/// <returns></returns>
		public String GetVideoType( String url )
		{
			Url videoUrl = new Url( url );
			string extension = videoUrl.Extension;

			// A recognized extension is normalized to the MIME subtype, giving "video/ogg" or
			// "video/mp4". Any other extension is used as is, for example "video/webm".
			if( videoUrl.HasExtensionIn( FileExtensions.Ogg ) )
				extension = "ogg";
			else if( videoUrl.HasExtensionIn( FileExtensions.H264 ) )
				extension = "mp4";

			return string.Format( "video/{0}", extension );
		}

		/// <summary>
		/// When using transparent skins, we need to detemine if we have started the topic with the
		/// transparent player (so we can send it the next topic to load, or close ourselves.  This
		/// checks the toggler selector (likely toggler.video) to see if this style has transparent 
		/// skins enabled.
		/// </summary>
		/// <param name="selector"></param>
		/// <returns></returns>
		public bool UsesTransparent( String selector )
		{
			CssRulesetItem ruleset = TorbeTraStylesheet.FindRule( CssReader.TryParseSelector( selector ), false );

			if( ruleset != null )
				return ruleset.GetDeclarationValue( "background-position" ) != "none";
			else
				return false;
		}

		/// <summary>
		/// Generate the logic to determine if we should prepend the transparent video player.  There can be many
		/// streams of controller video topics (or none) They can pause and resume depending on how the author
		/// has configured the table of content.  This method will scan the next video file for how it is configured
		/// to determine if we need to start with the player.
		/// </summary>
		/// <param name="selector"></param>
		/// <returns></returns>
		public bool PrependTransparent( String selector )
		{
			CssRulesetItem ruleset = TorbeTraStylesheet.FindRule( CssReader.TryParseSelector( selector ), false );

			if( ruleset != null )
			{
				string bgpos = ruleset.GetDeclarationValue( "background-position" );

				// "left" means before the content in left-to-right text, and "right" means the
				// same in right-to-left text. Any other value never prepends the player.
				if( ( bgpos == "left" && !this.IsRTL )
				||  ( bgpos == "right" && this.IsRTL ) )
					return true;
				else
					return false;
				
			}
			return false;
		}

		/// <summary>
		/// Since we are resorting to the element type identification of the type property, we have to do it
		/// for HTML5 video, which has a special property for this.
		/// </summary>
		/// <param name="iter"></param>
		/// <param name="type"></param>
		/// <returns></returns>
		public bool IsVideoOfType( XPathNodeIterator iter, String type )
		{
			// prime the iterator
			if( iter.CurrentPosition == 0 )
				iter.MoveNext();

			Url videoUrl = new Url( iter.Current.GetAttribute( "src", string.Empty ) );

			switch( type )
			{
				case "html5":
					string attrValue = iter.Current.GetAttribute( "HTML5Video", XmlDocumentWrapper.TorbeTraURI );
					bool isHTML5 = false;

					// A missing or unparsable attribute leaves the result false.
					bool.TryParse( attrValue, out isHTML5 );

					return isHTML5;

				case "mimic":
					return videoUrl.HasExtensionIn( FileExtensions.MimicMovie );

				case "flash":
					return videoUrl.HasExtensionIn( FileExtensions.Flash );

				case "quicktime":
					return videoUrl.HasExtensionIn( FileExtensions.Quicktime );

				case "windowsmedia":
					return videoUrl.HasExtensionIn( FileExtensions.WindowsMultimedia );

				case "vimeo":
					return XmlObjectTagWrapper.IsVimeoUrl( videoUrl );

				case "youtube":
					return XmlObjectTagWrapper.IsYouTubeUrl( videoUrl );

				default:
					return false;
			}
		}

		/// <summary>
		/// Allow the skin to create onleline media query strings.   This will be used in building the iframe url.  the params will
		/// be from the object tag and generate url query specific to the HTMl5 video.  If there are none, then return the
		/// empty string.
		/// </summary>
		/// <param name="xpni"></param>
		/// <returns></returns>
		public String GenerateQuery( XPathNodeIterator xpni )
		{
			string query = string.Empty;
			var mqpList = new List<string>();

			// prime the iterator
			if( xpni.CurrentPosition == 0 )
				xpni.MoveNext();

			if( IsVideoOfType( xpni, "vimeo" ) )
			{
				string[] vimeoMQPNames = new string[] { "autopause", "autoplay", "loop", "byline", "portrait", "title", "controlscolor" };

				foreach( var queryParam in vimeoMQPNames )
				{
					string queryParamValue = xpni.Current.GetAttribute( string.Format( "Param_{0}", queryParam ), XmlDocumentWrapper.TorbeTraURI.ToString() );

					if( !string.IsNullOrEmpty( queryParamValue ) )
					{
						// Vimeo uses "color" where the project uses "controlscolor". All other
						// names are passed through literally.
						if( queryParam == "controlscolor" )
							mqpList.Add( string.Format( "color={0}", queryParamValue ) );
						else
							mqpList.Add( string.Format( "{0}={1}", queryParam, queryParamValue ) );
					}
				}
			}

			if( IsVideoOfType( xpni, "youtube" ) )
			{
				string[] youtubeMQPNames = new string[] { "autohide", "autoplay", "fullscreen", "relatedvideos", "annotations", "modestbranding", "showinfo", "progressbarcolor", "controls", "theme" };

				foreach( var queryParam in youtubeMQPNames )
				{
					string queryParamValue = xpni.Current.GetAttribute( string.Format( "Param_{0}", queryParam ), XmlDocumentWrapper.TorbeTraURI.ToString() );

					if( !string.IsNullOrEmpty( queryParamValue ) )
					{
						switch( queryParam )
						{
							case "fullscreen":
								mqpList.Add( string.Format( "fs={0}", queryParamValue ) );
								break;

							case "relatedvideos":
								mqpList.Add( string.Format( "rel={0}", queryParamValue ) );
								break;

							case "annotations":
								mqpList.Add( string.Format( "iv_load_policy={0}", queryParamValue ) );
								break;

							// This case is never reached, because "iv_load_policy" is not in the
							// name list.
							case "iv_load_policy":
								mqpList.Add( string.Format( "rel={0}", queryParamValue ) );
								break;

							case "progressbarcolor":
								mqpList.Add( string.Format( "color={0}", queryParamValue ) );
								break;

							case "controls":
								switch( queryParamValue )
								{
									case "OnAlways":
										// These values already start with "&". After the join this
										// produces "&&controls=…", or "?&controls=…" when controls
										// is the only parameter.
										mqpList.Add( "&controls=1" );
										break;
									case "OnPlayback":
										mqpList.Add( "&controls=2" );
										break;
									case "Off":
										mqpList.Add( "&controls=0" );
										break;
								}
								break;

							default: // the remaining values are literal
								mqpList.Add( string.Format( "{0}={1}", queryParam, queryParamValue ) );
								break;
						}
					}

				}
			}

			// With no parameters the result is empty, with no "?".
			if( mqpList.Count > 0 )
				query = string.Format( "?{0}", string.Join( "&", mqpList.ToArray() ) );

			return query;
		}

		/// <summary>
		/// Perform the warning.  Note the warning is an ugly collection of values.  the first 
		/// is the problem encoded as (so it can be replaced).  It is just easier to handle them
		/// all here.
		/// </summary>
		/// <param name="warning"></param>
		/// <returns></returns>
		public string EmitWarning( string warning )
		{
			// The first field is the warning kind, and the format name follows it. For example,
			// "classloading,flash" names Shockwave Flash, and any format other than flash or
			// quicktime is reported as Windows Media.
			string[] args = warning.Split( new string[] { "," }, StringSplitOptions.RemoveEmptyEntries );

			switch( args[ 0 ] )
			{
				case "remotevideo":
					LogWarning( new LogEntry()
					{
						Message = LocalizedStrings.Get( 78, "Remote videos cannot be viewed in the EPUB format, and will be stripped from the output." ),
						ErrorID = CompilerException.ErrorID.EPubFeatureUnsupported,
						Subsystem = SharedStrings.Compiler,
						File = mCurrentDynamicTopic != null
							? mCurrentDynamicTopic.ToFileSystemPath()
							: CurrentTopicSourceFile.SourceUrl.ToFileSystemPath()
					} );
					break;

				case "classloading":
					LogWarning( new LogEntry()
					{
						Message = string.Format( LocalizedStrings.Get( 104, "Plug-in reliant format '{0}' is unsupported by EPUB, and will be stripped from the output" ),
																		args[ 1 ] == "flash"
																			? "Shockwave Flash"
																			: args[ 1 ] == "quicktime"
																				? "Quicktime"
																				: "Windows Media" ),
						ErrorID = CompilerException.ErrorID.EPubFeatureUnsupported,
						Subsystem = SharedStrings.Compiler,
						File = mCurrentDynamicTopic != null 
							? mCurrentDynamicTopic.ToFileSystemPath() 
							: CurrentTopicSourceFile.SourceUrl.ToFileSystemPath()
					} );
					break;

				default:
					break;
			}



			// This always returns an empty string, so the call adds nothing to the output.
			return string.Empty;
		}

		/// <summary>
		/// Using the mc-help-control-display property, determine if this style is displayed with list.  
		/// </summary>
		/// <returns></returns>
		public bool IsList( string style, string type, string clazz )
		{
			bool isList = false;
			CssRulesetItem ruleset = null;

			if( !string.IsNullOrEmpty( clazz ) )
			{
				var css = mCurrentDynamicTopic.Tag as TELTATRO.CssKit.CssComputedStylesheet;
				if( css != null )
					ruleset = css.FindUserRule( css.Medium, new CssSelectorItem( string.Format( "TorbeTra|{0}.{1}", type, clazz ) ) );
			}

			// An inline style replaces any class rule found above, so the inline style takes
			// precedence. Wrapping it in a dummy rule lets it be parsed as a ruleset.
			if( !string.IsNullOrEmpty( style ) )
				ruleset = CssReader.TryParseRule( "a.bogus{" + style + "}" );

			if( ruleset != null )
			{
				var props = ruleset.Declarations.Where( dec => dec.Name == "mc-help-control-display" );

				// Only the first mc-help-control-display declaration is considered.
				if( props.Count() > 0 && props.First().Value == "list" )
					isList = true;
			}

			return isList;
		}

		/// <summary>
		/// Create the XPathNodeIterator from XNode 
		/// </summary>
		/// <param name="who"></param>
		/// <param name="sel"></param>
		/// <returns></returns>
		public XPathNodeIterator CreateIterator( XNode who, string sel, string[][] nstable = null )
		{
			// The reader is created only to get a NameTable to share with the navigator, and it is
			// never read. The nstable argument is not used, so no prefixes are registered in the
			// namespace manager.
			XmlReader xr = XmlReader.Create( new StringReader( who.ToString() ) );
			XmlNamespaceManager xnm = new XmlNamespaceManager( xr.NameTable );

			return who.CreateNavigator( xr.NameTable ).Select( sel, xnm );
		}

		/// <summary>
		/// Using the mc-thumbnail property, determine if this image is displayed as a thumbnail.  
		/// </summary>
		/// <returns></returns>
		public bool IsImageThumbnail( string style, string clazz )
		{
			bool isThumbnail = false;
			CssRulesetItem ruleset = null;
			List<CssRulesetItem> rulesets = new List<CssRulesetItem>();

			// This is reset on every call, so it reflects only the most recent image checked.
			mLastThumbnailType = string.Empty;

			if( !string.IsNullOrEmpty( clazz ) )
			{
				var css = mCurrentDynamicTopic.Tag as TELTATRO.CssKit.CssComputedStylesheet;
				if( css != null )
				{
					ruleset = css.FindUserRule( css.Medium, new CssSelectorItem( string.Format( "img.{0}", clazz ) ) );
					if( ruleset != null )
						rulesets.Add( ruleset );
				}
			}

			if( !string.IsNullOrEmpty( style ) )
			{
				ruleset = CssReader.TryParseRule( "a.bogus{" + style + "}" );
				if( ruleset != null )
					rulesets.Add( ruleset );
			}

			// Rulesets are read class first, then inline style, so the inline mc-thumbnail value
			// overrides the class value.
			foreach( var rs in rulesets )
			{
				var props = rs.Declarations.Where( dec => dec.Name == "mc-thumbnail" );

				if( props.Count() > 0 )
				{
					isThumbnail = true;
					mLastThumbnailType = props.First().Value;
				}
			}

			return isThumbnail;
		}

		/// <summary>
		/// Each alt text comes from the skin when set, otherwise from the localized default.
		/// </summary>
		public string DropDownOpenAltText
		{
			get { return GetSkinProperty( "DropDownOpenAltText", LocalizedStrings.Get( 79, "Open" ) ); }
		}

		public string DropDownClosedAltText
		{
			get { return GetSkinProperty( "DropDownClosedAltText", LocalizedStrings.Get( 80, "Closed" ) ); }
		}

		public string ExpandingOpenAltText
		{
			get { return GetSkinProperty( "ExpandingOpenAltText", LocalizedStrings.Get( 81, "Open" ) ); }
		}

		public string ExpandingClosedAltText
		{
			get { return GetSkinProperty( "ExpandingClosedAltText", LocalizedStrings.Get( 82, "Closed" ) ); }
		}

		public string TogglerOpenAltText
		{
			get { return GetSkinProperty( "TogglerOpenAltText", LocalizedStrings.Get( 83, "Open" ) ); }
		}

		public string TogglerClosedAltText
		{
			get { return GetSkinProperty( "TogglerClosedAltText", LocalizedStrings.Get( 84, "Closed" ) ); }
		}

		public string KeywordLinkText
		{
			get { return GetSkinProperty( "KeyLinkText", LocalizedStrings.Get( 85, "Search Index" ) ); }
		}

		public string KeywordLinkIconAltText
		{
			get { return GetSkinProperty( "KeywordLinkIconAltText", LocalizedStrings.Get( 86, "Keyword Link Icon" ) ); }
		}

		public string ConceptLinkText
		{
			get { return GetSkinProperty( "ConceptLinkText", LocalizedStrings.Get( 87, "See Also") ); }
		}

		public string ConceptLinkIconAltText
		{
			get { return GetSkinProperty( "ConceptLinkIconAltText", LocalizedStrings.Get( 88, "Concept Link Icon" ) ); }
		}

		public string RelatedTopicsText
		{
			get { return GetSkinProperty( "RelatedTopicsText", LocalizedStrings.Get( 89, "Related Topics" ) ); }
		}

		public string RelatedTopicsIconAltText
		{
			get { return GetSkinProperty( "RelatedTopicsIconAltText", LocalizedStrings.Get( 90, "Related Topics Icon" ) ); }
		}

		/// <summary>
		/// The text as an XPath string literal: in apostrophes, or in quotes when it holds an
		/// apostrophe, or pieced together with concat() when it holds both.
		/// </summary>
		private static String XPathLiteral( String text )
		{
			if( !text.Contains( "'" ) )
				return "'" + text + "'";
			if( !text.Contains( "\"" ) )
				return "\"" + text + "\"";
			return "concat('" + text.Replace( "'", "',\"'\",'" ) + "')";
		}

		/// <summary>
		/// Resolve a concept link.  This is a little tricky because we store it a little differently in the file.
		/// </summary>
		/// <param name="terms"></param>
		public String ProcessConceptTerm( String terms )
		{
			String result = String.Empty;

			foreach( String term in terms.Split( new char[] { ';' } ) )
			{
				// Select all the anchors in the document for concepts
				foreach( var chapterFile in mChapters )
					foreach( XmlNode node in chapterFile.Document.SelectNodes( String.Format( "//a[@data-aterm={0} and starts-with(@name,'aanchor')]", XPathLiteral( term ) ) ) )
					{
						// Only the first ".htm" in the file name is rewritten, so "page.htm"
						// becomes "page.xhtml". Because Replace is a plain substring match, a name
						// such as "a.html" becomes "a.xhtml".
						String rurl = chapterFile.SourceUrl.GetFileNameAndExtension().Replace( ".htm", ".xhtml" );
						String rtitle = GetTopicTitle( chapterFile );
						String dtitle = node.Attributes[ "data-title" ] != null ? node.Attributes[ "data-title" ].Value : String.Empty;
						String hlink = node.Attributes[ "name" ] != null ? node.Attributes[ "name" ].Value : String.Empty;
						// The "#" is added only when the anchor name is non-empty, so the href
						// never ends in a bare "#".
						hlink = String.IsNullOrEmpty( hlink ) ? hlink : string.Format( "#{0}", hlink );

						if( rtitle != dtitle && !String.IsNullOrEmpty( dtitle ) )
							rtitle = dtitle;

						// Entries are joined as "title|href", separated by "||". For example, two
						// hits give "A|a.xhtml#aanchor1||B|b.xhtml#aanchor2". SimpleList splits on
						// this same format, so a title or href that contains "|" would break the
						// list.
						result = String.IsNullOrEmpty( result ) ? string.Format( "{0}|{1}{2}", rtitle, rurl, hlink ) : string.Format( "{0}||{1}|{2}{3}", result, rtitle, rurl, hlink );
						// Every matching anchor is also recorded in the concepts file under its
						// term, in addition to being returned in the link string.
						ConceptsFile.AquireEntry( term ).AddLink( rtitle, chapterFile.SourceUrl, null, null );
					}
			}

			return result;
		}

		/// <summary>
		/// Resolve keyword and concept links.  This will check all the topics for
		/// anchors that have the keyword or concept value as an attribute, then map that hyperlink for the terms.  Like above
		/// we have to parse the topics themselves to resolve these links.
		/// </summary>
		/// <param name="terms"></param>
		public String ProcessKeywordTerm( String terms )
		{
			String result = String.Empty;

			foreach( String term in terms.Split( new char[] { ';' } ) )
			{
				// Select all the anchors in the document for concepts/keywords
				foreach( var chapterFile in mChapters )
					foreach( XmlNode node in chapterFile.Document.SelectNodes( String.Format( "//a[@data-kterm={0} and starts-with(@name,'kanchor')]", XPathLiteral( term ) ) ) )
					{
						String url = chapterFile.SourceUrl.GetFileNameAndExtension();
						// This reads the name attribute without a null check. The XPath filter on
						// @name guarantees the attribute is present for every selected node.
						String name = node.Attributes[ "name" ].Value;
						String rurl = url.Replace( ".htm", ".xhtml" ) + "#" + name;
						String rtitle = GetTopicTitle( chapterFile );

						String dtitle = node.Attributes[ "data-title" ] != null ? node.Attributes[ "data-title" ].Value : string.Empty;

						if( rtitle != dtitle && !String.IsNullOrEmpty( dtitle ) )
							rtitle = dtitle;

						// This uses the same "title|href||title|href" format as concept links.
						// Each term adds one entry for every matching anchor in every chapter, so
						// a term used in several places appears several times.
						result = String.IsNullOrEmpty( result ) ? string.Format( "{0}|{1}", rtitle, rurl ) : string.Format( "{0}||{1}|{2}", result, rtitle, rurl );
					}
			}

			return result;
		}

		public XPathNodeIterator ProcessRelatedTopicsAsList( String terms )
		{
			return SimpleList( ResolveRelatedTopicsByTitle( terms ), "RelatedTopics" );
		}

		public XPathNodeIterator ProcessKeywordTermAsList( String terms )
		{
			return SimpleList( ProcessKeywordTerm( terms ), "KeywordLink" );
		}

		public XPathNodeIterator ProcessConceptAsList( String terms )
		{
			return SimpleList( ProcessConceptTerm( terms ), "ConceptLink" );
		}

		/// <summary>
		/// Build an unordered list of links from a "title|href||title|href" set.
		/// </summary>
		/// <param name="titleAnchorDefSet"></param>
		/// <param name="type"></param>
		/// <returns></returns>
		public XPathNodeIterator SimpleList( String titleAnchorDefSet, String type )
		{
			XElement list = new XElement( "ul" );
			list.SetAttributeValue( "class", string.Format( "MCHelpControlList MC{0}ControlList", type ) );

			// Empty entries are dropped. For example, "A|a.xhtml||B|b.xhtml" gives two li items.
			// An entry without "|" gives an anchor with text but no href.
			foreach( String entry in titleAnchorDefSet.Split( new String[] { "||" }, StringSplitOptions.RemoveEmptyEntries ) )
			{
				String[] splits = entry.Split( new String[] { "|" }, StringSplitOptions.RemoveEmptyEntries );
				XElement item = new XElement( "li" );
				XElement anchor = new XElement( "a" );

				item.SetAttributeValue( "class", string.Format( "MCHelpControlListItem MC{0}ControlListItem", type ) );
				anchor.SetAttributeValue( "class", string.Format( "MCHelpControlListItemLink MC{0}ControlListItemLink", type ) );
				list.Add( item );
				item.Add( anchor );

				if( splits.Length > 0 )
					anchor.Add( new XText( splits[ 0 ] ) );

				if( splits.Length > 1 )
					anchor.SetAttributeValue( "href", splits[ 1 ] );
			}

			// The iterator is positioned before the ul element, so callers must call MoveNext
			// before reading Current.
			return CreateIterator( list, ".", null );
		}

		/// <summary>
		/// Build the title|link set for the related topics in the selection.
		/// </summary>
		/// <param name="selection"></param>
		/// <returns></returns>
		public String ProcessRelatedTopics( XPathNodeIterator selection )
		{
			string result = String.Empty;

			while( selection.MoveNext() )
			{
				String href = selection.Current.GetAttribute( "src", String.Empty );
				String relref = href.Replace( ".htm", ".xhtml" );
				String title = GetTopicTitle( this.CurrentSourceFile.SourceUrl.ToBaseUrl().AddFile( href ) );

				result = String.IsNullOrEmpty( result ) ? string.Format( "{0}|{1}", title, relref ) : string.Format( "{0}||{1}|{2}", result, title, relref );
			}

			return result;
		}

		/// <summary>
		/// Scan the output folder for all the documents given a set of titles.  This is the real way to do this. Somewhat controversial.
		/// This does incur performance overhead, since you have to search the set of documents, and the set could be large.  Although we could
		/// do a directory scan on the files in the compressed archive, we hope to have this in memory already, so it would not work out.
		/// </summary>
		/// <param name="selection"></param>
		/// <returns></returns>
		public String ResolveRelatedTopicsByTitle( String selection )
		{
			String[] links = selection.Split( new String[] { "||" }, StringSplitOptions.None );
			String result = String.Empty;

			foreach( string link in links )
			{
				String[] splits = link.Split( new String[] { "|" }, StringSplitOptions.None );

				string title = splits.Length > 0 ? splits[ 0 ] : string.Empty;
				string href = splits.Length > 1 ? splits[ 1 ] : string.Empty;

				// The file is searched only when the href does not exist in the output folder.
				// Every .htm in the tree is then loaded and scanned for an h1 whose text contains
				// the title. Each matching h1 anchor becomes an entry and logs a promotion
				// warning, so one title can resolve to several links, or to none.
				if( !OutputContentFolder.AddFile( href ).DoesFileExist() )
				{
					UrlList files = FileSystem.Shared.CollectFiles( OutputContentFolder, "*.htm", FileTreeOperation.SearchEntireTree, HiddenAttributeOperation.Continue );
					XmlDocument doc = new XmlDocument();

					foreach( Url url in files )
					{
						XmlDocumentWrapper.Load( doc, url );

						List<XmlNode> nameH1s = new List<XmlNode>();

						foreach( XmlNode node in doc.SelectNodes( "//h1[a[starts-with(@name,'TorbeTra_TOC')]]" ) )
						{
							XmlNodeList hTextNodes = node.SelectNodes( "text() | a/text()" );
							string textValue = string.Empty;

							foreach( XmlNode textNode in hTextNodes )
								textValue += textNode.Value;

							// This is a substring match. The title "Intro" also matches a heading
							// such as "Introduction".
							if( textValue.Contains( title ) )
								foreach( XmlNode textNode in node.SelectNodes( "a[starts-with(@name,'TorbeTra_TOC')]" ) )
									nameH1s.Add( textNode );
						}

						foreach( XmlNode node in nameH1s )
						{
							string anchor = node.Attributes[ "name" ].Value;
							string relref = url.GetFileNameAndExtension().Replace( ".htm", ".xhtml" );

							result = String.IsNullOrEmpty( result ) ? string.Format( "{0}|{1}#{2}", title, relref, anchor ) : string.Format( "{0}||{1}|{2}#{3}", result, title, relref, anchor );

							LogWarning( new LogEntry()
							{
								Target = Target.Name,
								ErrorID = CompilerException.ErrorID.RelatedTopicAnchorPromotion,
								Subsystem = SharedStrings.Compiler,
								Message = string.Format( LocalizedStrings.Get( 91, "Resolving related topic entry '{0}|{1}' to '{2}|{3}.'  If this is in error, place chapter breaks on related topics." ), title, href, title, string.Format( "{0}#{1}", relref, anchor ) )
							} );

						}
					}
				}
				else
				{
					// An existing href is passed through unchanged. Empty entries, such as a
					// trailing "||", are not skipped here, because the split uses
					// StringSplitOptions.None.
					result = String.IsNullOrEmpty( result ) ? string.Format( "{0}|{1}", title, href ) : string.Format( "{0}||{1}|{2}", result, title, href );
				}
			}

			return result;
		}

		/// <summary>
		/// Process the given term.  See GlossaryReader for the variation we drashed before we steal the terms directly from the file here.  NOTE
		/// this CAN be null if there is no such term.  
		/// </summary>
		/// <param name="term"></param>
		/// <returns></returns>
		public XPathNodeIterator ProcessDynamicGlossaryTerm( String term, string clazz )
		{
			// A term that is not in the map falls through and is returned as plain text, so the
			// result is never null.
			XmlNode e = MergedGlossaryFile.Term2EntryMap.ContainsKey( term ) ? MergedGlossaryFile.Term2EntryMap[ term ] : null;
			XmlNode node = e != null ? e.SelectNodes( "Definition" ) != null ? e.SelectNodes( "Definition" )[ 0 ] : null : null;
			string markup = term;
			string select = ".";
			string link = null;
			string termClass = e != null ? e.Attributes[ "TermClass" ] != null ? e.Attributes[ "TermClass" ].Value : String.Empty : String.Empty;

			if( node != null )
			{
				XmlNode text = null;
				// If a Definition has several non-empty text children, the last one wins.
				foreach( XmlNode n in node.ChildNodes )
					if( n.NodeType == XmlNodeType.Text && !String.IsNullOrEmpty( n.InnerText ) )
						text = n;

				if( node.Attributes[ "Link" ] != null && !String.IsNullOrEmpty( node.Attributes[ "Link" ].Value ) )
					link = SecurityElement.Escape( Project.SourceUrl.ToBaseUrl().AddFile( node.Attributes[ "Link" ].Value ).ToFileSystemPath() );

				// Only the Hyperlink class ends up as a plain anchor, and only when a Link is set.
				// The Expanding and default branches give link or text different priority, so keep
				// the order of the assignments.
				if( termClass == "Hyperlink" && link != null )
					markup = String.Format( "<a href=\"{1}\" class=\"MCTopicPopupHotSpot_ glossaryTerm glossaryTerm{2}\">{0}</a>", SecurityElement.Escape( term ), link, String.IsNullOrEmpty( clazz ) ? termClass : clazz );

				else if( termClass == "Expanding" )
				{
					if( text != null )
						markup = String.Format( "<TorbeTra:expanding xmlns:TorbeTra=\"{0}\"  {3}><TorbeTra:expandingHead>{1}</TorbeTra:expandingHead><TorbeTra:expandingBody>{2}</TorbeTra:expandingBody></TorbeTra:expanding>", XmlDocumentWrapper.TorbeTraURI, SecurityElement.Escape( term ), SecurityElement.Escape( text.Value ), String.IsNullOrEmpty(clazz) ? string.Empty : string.Format("class=\"{0}\"",clazz) );

					// In the Expanding class, a link overrides the expanding markup built from the
					// text.
					if( link != null )
						markup = String.Format( "<a href=\"{1}\" target=\"_popup\" class=\"{2}\">{0}</a>", SecurityElement.Escape( term ), link, String.IsNullOrEmpty( clazz ) ? "Popup" : clazz );
				}

				else
				{
					if( link != null )
						markup = String.Format( "<a href=\"{1}\" target=\"_popup\" class=\"Popup\">{0}</a>", SecurityElement.Escape( term ), link );
					// In the default popup class, the text overrides the link anchor assigned just
					// above.
					if( text != null )
						markup = String.Format( "<TorbeTra:popup  xmlns:TorbeTra=\"{0}\" class=\"{3}\"><TorbeTra:popupHead>{1}</TorbeTra:popupHead><TorbeTra:popupBody>{2}</TorbeTra:popupBody></TorbeTra:popup>", XmlDocumentWrapper.TorbeTraURI, SecurityElement.Escape( term ), SecurityElement.Escape( text.Value ), String.IsNullOrEmpty( clazz ) ? termClass : clazz );
				}
			}

            // Add the TorbeTra Namespace first
			XmlReader xr = XmlReader.Create( new StringReader( markup ) );
			XmlNamespaceManager xnm = new XmlNamespaceManager( xr.NameTable );
            xnm.AddNamespace("TorbeTra", XmlDocumentWrapper.TorbeTraURI);

            // Use XText if there's no markup
            XNode xnode = markup != term ? XElement.Parse( markup ) : new XText( markup );

            return xnode.CreateNavigator( xr.NameTable ).Select(select ,xnm );
		}

        /// <summary>
        /// Generate the markup for the footnote popup and return the iterator.
        /// </summary>
        /// <param name="note"></param>
        /// <returns></returns>
        public XPathNodeIterator ProcessFootnote(string note)
        {
            string tg = "<TorbeTra:popup xmlns:TorbeTra=\"{0}\"><TorbeTra:popupHead style=\"font-size: 0.9em; vertical-align: super\">{1}</TorbeTra:popupHead><TorbeTra:popupBody>{2}</TorbeTra:popupBody></TorbeTra:popup>";
            string ns = XmlDocumentWrapper.TorbeTraURI;
            // The counter is incremented before use, so footnotes are numbered from 1 in call
            // order. The note is inserted as raw markup, so it must be well-formed XML.
            XElement element = XElement.Parse( string.Format( tg, ns, ++mFootNoteCount, note ) );

            return CreateIterator( element, ".", new string[][] { new string[] { "TorbeTra", XmlDocumentWrapper.TorbeTraURI } } );
		}

		/// <summary>
		/// These are table-of-contents attribute names for chapter, section, volume and page
		/// breaks, and their numbering.
		/// </summary>
		private static String[] smTocAttributes = new String[] { "StartChapter", "BreakType", "StartSection", "ChapterNumber", "ChapterNumberFormat", "ChapterNumberReset", "SectionNumber", "SectionNumberFormat", "SectionNumberReset", "VolumeNumber", "VolumeNumberFormat", "VolumeNumberReset", "PageNumber", "PageNumberFormat", "PageNumberReset", "PageLayout", "PageType", "PageName", "AutoEndOnLeftPage" };
	}
}
