/*
 * Groups the site's scripts and stylesheets into named bundles that ASP.NET serves as combined,
 * minified responses. RegisterBundles adds each bundle to the collection it is handed, keyed by a
 * virtual path. A view pulls a bundle in by passing that path to Scripts.Render or Styles.Render,
 * so renaming a path means changing every view that uses it. The first bundles hold shared
 * libraries and layout files, and the later pairs hold page-specific sets. The last line forces
 * optimization for every bundle.
 */
using System.Web;
using System.Web.Optimization;

namespace Cyvivik.eContracts365.SPWeb
{
    public class BundleConfig
    {
        // For more information on bundling, visit http://go.microsoft.com/fwlink/?LinkId=301862
        public static void RegisterBundles(BundleCollection bundles)
        {
            // jQuery comes before jQuery UI and the validation plugins that extend it, and
            // jquery.validate comes before its unobtrusive adapter; the framework's default
            // ordering may still move some well-known libraries ahead. {version} matches the
            // version number in a name such as jquery-X.Y.Z.js, so upgrading the package needs no
            // edit here.
            bundles.Add(new ScriptBundle("~/bundles/jquery").Include(
                        "~/Scripts/jquery-{version}.js",
                        "~/Scripts/jquery-ui-{version}.js",
                        "~/Scripts/jquery.validate.min.js",
                        "~/Scripts/jquery.validate.unobtrusive.min.js"));

            // The trailing * picks up every file in ~/Scripts whose name starts with modernizr-,
            // so a second copy left beside the current one would be bundled too.
            bundles.Add(new ScriptBundle("~/bundles/modernizr").Include(
                        "~/Scripts/modernizr-*"));

            // respond.js adds min-width and max-width media query support to browsers that lack
            // it, which Bootstrap's responsive grid relies on.
            bundles.Add(new ScriptBundle("~/bundles/bootstrap").Include(
                      "~/Scripts/bootstrap.js",
                      "~/Scripts/respond.js"));            

            // Even a one-file bundle is minified and served from a URL carrying a content hash, so
            // browsers can cache it.
            bundles.Add(new ScriptBundle("~/bundles/spcontext").Include(
                      "~/Scripts/spcontext.js"));

            // doubletaptogo and dlmenu are jQuery plugins, so a page rendering this bundle needs
            // ~/bundles/jquery rendered before it.
            bundles.Add(new ScriptBundle("~/bundles/econtracts").Include(
                      "~/Scripts/doubletaptogo.js",
                      "~/Scripts/p7PMMscripts.js",
                      "~/Scripts/cyvivik.validate.js",
                      "~/Scripts/NewChanges/jquery.dlmenu.js"));

            // Holds only Bootstrap's stylesheet, kept apart from the app styles below.
            bundles.Add(new StyleBundle("~/Content/css").Include(
                      "~/Content/bootstrap.css"));

            // No CssRewriteUrlTransform is given, so the browser resolves relative url() values in
            // these files against the bundle URL's folder, ~/Content/, rather than ~/Content/css/
            // where the files live; for example, url(img/a.png) loads ~/Content/img/a.png. The
            // same applies to every StyleBundle here.
            bundles.Add(new StyleBundle("~/Content/econtractscss").Include(
                      "~/Content/css/sear_style.css",
                      "~/Content/css/styesheet.css",
                      "~/Content/css/inboxstyle.css",
                      "~/Content/css/table-style.css",
                      "~/Content/css/intlTelInput.css",
                      "~/Content/css/component.css",
                      "~/Content/css/popModal.css",
                      "~/Content/css/popup_details.css"));

            // All six scripts come from ~/Scripts/NewChanges; jquery.color.js is a jQuery plugin,
            // so this bundle also needs jQuery loaded first.
            bundles.Add(new ScriptBundle("~/bundles/Newecontracts").Include(
                      "~/Scripts/NewChanges/modernizr.custom.js",
                      "~/Scripts/NewChanges/jquery.color.js",
                      "~/Scripts/NewChanges/script.js",
                      "~/Scripts/NewChanges/notifi.js",
                      "~/Scripts/NewChanges/popModal.js",
                      "~/Scripts/NewChanges/search.js"));

            // With its virtual path at the site root, this bundle resolves relative url() values
            // from ~/, even though its files sit in ~/Content, ~/Content/css and
            // ~/Content/Metrics/css. When two rules have equal specificity, the one from the later
            // file wins, so reordering entries changes which styles apply.
            bundles.Add(new StyleBundle("~/_Layout_CSS").Include(
                    "~/Content/jquery.contextMenu.css",
                    "~/Content/jquery.popup.css",
                    "~/Content/confirm.css",
                    "~/Content/menu-responsive.css",
                    "~/Content/form.css",
                    "~/Content/form-media.css",
                    "~/Content/css/component.css",
                    "~/Content/css/popModal.css",
                    "~/Content/css/table-style.css",
                    "~/Content/Metrics/css/media.css",
                    "~/Content/Metrics/css/style.css",
                    "~/Content/contracts365Dev.css",
                    "~/Content/css/resposive.css",
                    "~/Content/sweetalert.css",
                    "~/Content/jquery.cluetip.css",
                    "~/Content/simplePagination.css",
                    "~/Content/jquery-filetype.css",
                    "~/Content/css/screen.css",
                    "~/Content/css/jquery_002.css",
                    "~/Content/css/jquery.dataTables.min.css"
                ));
            // This bundle holds no jQuery, yet dlmenu, searchHighlight and highlight are jQuery
            // plugins, so the jquery bundle must be rendered before it.
            bundles.Add(new ScriptBundle("~/_Layout_JS_One").Include(
                   "~/Scripts/moment.js",
                   "~/Scripts/bootstrap.min.js",
                   "~/Scripts/nicEdit-latest.js",
                   "~/Scripts/sweetalert.min.js",
                   "~/Scripts/NewChanges/jquery.dlmenu.js",
                   "~/Scripts/dataTables.searchHighlight.min.js",
                   "~/Scripts/bowser.js",
                   "~/Scripts/jquery.highlight.js"

                ));
            // jquery-ui-1.12.1.js is named with a fixed version instead of {version}, so replacing
            // that file means editing this entry and the one in Pipeline_Index_JS.
            bundles.Add(new ScriptBundle("~/_Layout_JS_Two").Include(
                    "~/Scripts/jquery.treetable.js",
                    "~/Scripts/chosen.jquery.js",
                    "~/Scripts/chosen.order.jquery.min.js",
                    "~/Scripts/jquery.cluetip.js",
                    "~/Scripts/jquery.simplePagination.js",
                    "~/Scripts/jquery-filetype.js",
                    "~/Scripts/jquery.dataTables.min.js",
                    "~/Scripts/jquery.highlight.js",
                    "~/Scripts/jquery.contextmenu.js",
                    "~/Scripts/jquery.simplemodal-1.1.1.js",
                    "~/Scripts/jquery-ui-1.12.1.js"
                ));
            // This bundle shares the contextMenu, popup, confirm, form, form-media and
            // contracts365Dev stylesheets with _Layout_CSS, so editing one of them affects pages
            // that use either bundle. contracts365Dev.css comes last, so its rules override rules
            // of equal specificity from the files above it.
            bundles.Add(new StyleBundle("~/Content/settingscss").Include
               (
                   "~/Content/contracts365.css",
                   "~/Content/jquery.contextMenu.css",
                   "~/Content/jquery.popup.css",
                   "~/Content/confirm.css",
                   "~/Content/p7PMMv08.css",
                   "~/Content/table-media.css",
                   "~/Content/style.css",
                   "~/Content/form.css",
                   "~/Content/form-media.css",
                   "~/Content/contracts365Dev.css"
               ));

            // Chained Include calls append to the same bundle in call order, so circliful.css
            // comes before fullcalendar.css, just as if both had been passed in one call.
            bundles.Add(new StyleBundle("~/IndexPage_CSS").Include("~/Content/Charts/jquery.circliful.css")
                                                          .Include("~/Content/fullcalendar.css")
               );
            // circliful and priceformat are jQuery plugins, so jQuery must already be loaded when
            // this bundle runs.
            bundles.Add(new ScriptBundle("~/IndexPage_JS").Include("~/Scripts/jquery-priceformat.js")
                                                          .Include("~/Scripts/Charts/jquery.circliful.js")
                                                          
              );

            // Lists the same files as Pipeline_Index_CSS, but the two are separate bundles, so
            // changing one leaves the other untouched.
            bundles.Add(new StyleBundle("~/Contract_Index_CSS").Include(
                                                                         "~/Content/jquery.jui_dropdown.css",
                                                                         "~/Content/css/component1.css"
                                                                       )
                );
            // Same four scripts as Pipeline_Index_JS, which only adds jquery-ui-1.12.1.js ahead of
            // them.
            bundles.Add(new ScriptBundle("~/Contract_Index_JS").Include(
                                                                         "~/Scripts/jquery.jui_dropdown.min.js",
                                                                         "~/Scripts/NewChanges/dropdown_menu.js",
                                                                         "~/Scripts/cbpHorizontalMenu.js",
                                                                         "~/Scripts/jquery.nice-select.min.js"
                                                                       )
               );

            bundles.Add(new StyleBundle("~/Pipeline_Index_CSS").Include(
                                                                         "~/Content/jquery.jui_dropdown.css",
                                                                         "~/Content/css/component1.css"
                                                                       )
                );
            bundles.Add(new ScriptBundle("~/Pipeline_Index_JS").Include(
                                                                         "~/Scripts/jquery-ui-1.12.1.js",
                                                                         "~/Scripts/jquery.jui_dropdown.min.js",
                                                                         "~/Scripts/NewChanges/dropdown_menu.js",
                                                                         "~/Scripts/cbpHorizontalMenu.js",
                                                                         "~/Scripts/jquery.nice-select.min.js"
                                                                       )
               );

            // jqtree.css styles the tree that tree.jquery.js in Contract_Details_JS builds, so a
            // page using that tree needs both bundles.
            bundles.Add(new StyleBundle("~/Contract_Details_CSS").Include(
                                                                        "~/Content/css/component1.css",
                                                                        "~/Content/jquery-filetype.css",
                                                                        "~/Content/css/Clausestyle.css",
                                                                        "~/Content/css/popup.css",
                                                                        "~/Content/css/wizard.css",
                                                                        "~/Content/css/jqtree.css",
                                                                        "~/Content/css/monokai.css",
                                                                        "~/Content/css/example.css"
                                                                         )
                                                  );
            // knockout-2.2.0.debug.js is Knockout's unminified build; with optimizations on, the
            // bundler minifies it along with the rest.
            bundles.Add(new ScriptBundle("~/Contract_Details_JS").Include(
                                                                        "~/Scripts/NewChanges/dropdown_menu.js",
                                                                         "~/Scripts/jquery-priceformat.js",
                                                                         "~/Scripts/tree.jquery.js",
                                                                         "~/Scripts/example_data.js",
                                                                         "~/Scripts/autoscroll.js",
                                                                         "~/Scripts/jquery.mockjax.js",
                                                                         "~/Scripts/knockout-2.2.0.debug.js"
                                                                         )
                                                );

            // Same five stylesheets in the same order as Edit_Contract_CSS, kept as a separate
            // bundle so either can change alone.
            bundles.Add(new StyleBundle("~/Create_Contract_CSS").Include(
                                                                        "~/Content/css/component1.css",
                                                                        "~/Content/css/wizard.css",
                                                                        "~/Content/leftnavigation-clause.css",
                                                                        "~/Content/css/intlTelInput.css",
                                                                        "~/Content/css/jqtree.css"
                                                                         )
                                                  );
            // Differs from Edit_Contract_JS by adding bs_leftnavi.js and tree.jquery.js and by
            // leaving out binary.js.
            bundles.Add(new ScriptBundle("~/Create_Contract_JS").Include(
                                                                        "~/Scripts/NewChanges/dropdown_menu.js",
                                                                         "~/Scripts/bs_leftnavi.js",
                                                                         "~/Scripts/tree.jquery.js",
                                                                         "~/Scripts/jquery-priceformat.js"
                                                                         )
                                                );

            bundles.Add(new StyleBundle("~/Edit_Contract_CSS").Include(
                                                                       "~/Content/css/component1.css",
                                                                        "~/Content/css/wizard.css",
                                                                        "~/Content/leftnavigation-clause.css",
                                                                        "~/Content/css/intlTelInput.css",
                                                                        "~/Content/css/jqtree.css"
                                                                        )
                                                  );
            bundles.Add(new ScriptBundle("~/Edit_Contract_JS").Include(
                                                                        "~/Scripts/NewChanges/dropdown_menu.js",
                                                                         "~/Scripts/jquery-priceformat.js",
                                                                         "~/Scripts/binary.js"
                                                                         )
                                                );

            // True forces bundling and minification even when web.config has compilation
            // debug="true". If set to false, the debug setting decides, and in debug mode each
            // file is served separately and unminified.
            BundleTable.EnableOptimizations = true;
        }
    }

}
