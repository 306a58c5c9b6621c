/*
 * Renders a finished benchmark run report as one standalone HTML page with an inline stylesheet,
 * saved as a single string through cCrcReport.Write. Save walks the report top to bottom: run
 * summary, a per-test table, per-test detail with optional SVG trend charts and concurrency
 * tables, per-cycle timings, client and SQL Server environment, and methodology notes. Every value
 * read from the report goes through Esc before it reaches markup. Meta, Fmt and Esc give each
 * metadata cell, number and text the same look and fallback text. The whole report object is also
 * embedded as JSON so the data can be read back from the page.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

namespace SQLBenchmark;
internal static class cHtmlReport
{
 /// <summary>
 /// Builds the page in a StringBuilder in document order, so sections appear exactly in the order
 /// of these appends. Nothing is written to disk until the full string is ready.
 /// </summary>
 internal static void Save(cRunReport oReport,string szPath)
 {var h=new StringBuilder();
  h.AppendLine("<!doctype html><html lang=\"cs\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
  h.AppendLine("<title>SQLBenchmark · "+Esc(oReport.szRunId)+"</title>");
  h.AppendLine("<style>\n:root{--navy:#173348;--ink:#263c4b;--muted:#5c7383;--teal:#05818c;--line:#dae6eb;--bg:#f3f7fa;--red:#b43d3b}\n*{box-sizing:border-box}body{margin:0;background:var(--bg);font:14px/1.55 'Segoe UI',Arial,sans-serif;color:var(--ink)}\nheader{background:linear-gradient(110deg,#152d42,#205d67);color:white;padding:34px max(25px,calc((100vw - 1080px)/2))}\nheader h1{font-size:32px;margin:7px 0}header small{color:#c5e4e4;text-transform:uppercase;letter-spacing:.08em;font-weight:650}\nheader p{margin:0;color:#d1e7e9}main{max-width:1120px;margin:24px auto;padding:0 18px}\nsection{background:white;border:1px solid var(--line);border-radius:11px;margin:17px 0;padding:22px 27px;box-shadow:0 4px 19px #234d590b}\nh2{font-size:20px;color:#234e61;margin:0 0 13px}h3{font-size:16px;color:#22596b;margin:20px 0 8px}\np{margin:9px 0}code,pre{font-family:Consolas,monospace}code{padding:1px 4px;background:#eef3f5;border-radius:3px}\npre{padding:12px;background:#eef3f5;white-space:pre-wrap;word-break:break-word}\n.meta{display:grid;grid-template-columns:repeat(2,minmax(0,1fr));column-gap:26px;row-gap:5px}\n.meta div{border-bottom:1px solid var(--line);padding:6px 0;overflow-wrap:anywhere}\n.meta b{display:block;font-size:11px;color:var(--muted);text-transform:uppercase;letter-spacing:.055em}\ntable{width:100%;border-collapse:collapse;font-size:13px}th,td{padding:9px 10px;border-bottom:1px solid var(--line);text-align:left;vertical-align:top}\nth{background:#edf5f7;color:#355366}tr:last-child td{border-bottom:0}.scroll{overflow-x:auto}\n.num{text-align:right;font-variant-numeric:tabular-nums;white-space:nowrap}.sub{font-size:12px;color:var(--muted)}\n.ok{color:#168057;font-weight:700}.bad{color:var(--red);font-weight:700}.skip{color:#a47610;font-weight:700}\n.note{padding:12px 15px;background:#eff8f9;border-left:3px solid var(--teal)}\n.warning{padding:12px 15px;background:#fff4f2;border-left:3px solid var(--red)}\n.chart{width:100%;height:auto;max-height:156px;border:1px solid var(--line);border-radius:6px;background:#fafcfd}\n.chartline{fill:none;stroke:var(--teal);stroke-width:2;stroke-linecap:round;stroke-linejoin:round}\ndetails{margin:12px 0}summary{cursor:pointer;font-weight:600}\nfooter{max-width:1080px;margin:16px auto 35px;padding:0 20px;color:var(--muted)}\n@media(max-width:700px){.meta{grid-template-columns:1fr}header{padding:24px}section{padding:19px}}\n@media print{body{background:white}section{box-shadow:none;break-inside:avoid}header{print-color-adjust:exact}}\n</style></head><body>");
  h.AppendLine("<header><small>AlriDor, s.r.o. · SQLBenchmark 1.0.1</small><h1>Výsledky měření SQL Serveru</h1><p>"+Esc(oReport.szMode)+" · "+Esc(oReport.szRunId)+"</p></header><main>");
  h.AppendLine("<section><h2>Souhrn běhu</h2><div class=\"meta\">");
  Meta(h,"Režim",oReport.szMode);Meta(h,"Důvod výběru",oReport.szModeReason);Meta(h,"Profil",oReport.szProfileId);Meta(h,"Metodika",oReport.szMethodology);
  // Counts use the invariant culture so they never pick up locale digit grouping. Fractional
  // values go through Fmt instead.
  Meta(h,"Počet dokončených cyklů",oReport.iCompletedCycles.ToString(System.Globalization.CultureInfo.InvariantCulture));
  Meta(h,"Požadovaná délka",Fmt(oReport.dRequestedDurationMinutes)+" min");
  // Durations are stored in milliseconds and converted only for display. For example, 90000 ms
  // shows as "1,5" minutes and 2500 ms of preparation as "2,5" seconds.
  Meta(h,"Měřená doba",Fmt(oReport.dMeasurementDurationMs/60000d)+" min");
  Meta(h,"Příprava / úklid",Fmt(oReport.dPreparationDurationMs/1000d)+" / "+Fmt(oReport.dCleanupDurationMs/1000d)+" s");
  Meta(h,"Zahájení UTC",oReport.dtStartedUtc.ToString("u",System.Globalization.CultureInfo.InvariantCulture));
  Meta(h,"Dokončení UTC",oReport.dtFinishedUtc.ToString("u",System.Globalization.CultureInfo.InvariantCulture));
  Meta(h,"Cíl",oReport.szTarget);Meta(h,"IČO",oReport.szIco);
  Meta(h,"Ověření IČO",oReport.bIcoVerified?"Ověřeno proti evidenci v databázi":"Neověřeno – připojení nebo běh selhal před kontrolou");
  Meta(h,"Autentizace",oReport.szAuthentication);Meta(h,"ODBC ovladač",oReport.szDriver);Meta(h,"Etalon",oReport.szBaselineStatus);
  Meta(h,"Název testovacích objektů",oReport.szWorkspacePrefix+"*");
  Meta(h,"Schéma EXTENDED",oReport.szWorkspaceSchema);
  Meta(h,"Úklid",oReport.bCleanupComplete?"Dokončen bez hlášených chyb":"Některé objekty nelze odstranit!");
  // The run-error row is added only when an error string exists. Other null fields still get a row
  // with the placeholder that Meta supplies.
  if(oReport.szRunError!=null)Meta(h,"Chyba běhu",oReport.szRunError);
  h.AppendLine("</div><p class=\"note\">Každý cyklus provádí testy v pevně daném pořadí. Čas se kontroluje až po dokončení cyklu. Statistiky medián / P95 / min / max vycházejí z výsledků jednotlivých cyklů, nikoliv z délky všech vzorků dohromady.</p>");
  // The warning box opens when cleanup is incomplete even if no warnings were collected. In that
  // case it shows only the heading and an empty list.
  if(!oReport.bCleanupComplete||oReport.aszWarnings.Count>0){h.Append("<div class=\"warning\"><strong>Upozornění a diagnostika:</strong><ul>");foreach(string w in oReport.aszWarnings)h.Append("<li>").Append(Esc(w)).Append("</li>");h.AppendLine("</ul></div>");}
  h.AppendLine("</section>");
  h.AppendLine("<section><h2>Přehled testů</h2><div class=\"scroll\"><table><thead><tr><th>Test</th><th>Stav</th><th class=\"num\">Medián</th><th class=\"num\">P95</th><th class=\"num\">Minimum</th><th class=\"num\">Maximum</th><th class=\"num\">Cykly</th><th class=\"num\">Vzorky</th><th class=\"num\">Propustnost</th><th class=\"num\">Index etalonu</th></tr></thead><tbody>");
  // A skipped test is labelled skipped whatever bSuccess says, because bSkipped is checked first.
  // The CSS class follows the same precedence.
  foreach(cTestResult oTest in oReport.aoTests){string st=oTest.bSkipped?"Vynecháno":oTest.bSuccess?"OK":"Chyba";string cls=oTest.bSkipped?"skip":oTest.bSuccess?"ok":"bad";
   h.Append("<tr><td><strong>").Append(Esc(oTest.szTestId)).Append("</strong><div class=\"sub\">").Append(Esc(oTest.szTitle)).Append("</div></td>");
   h.Append("<td class=\"").Append(cls).Append("\">").Append(st).Append("</td>");
   // Median, P95, min and max share one loop. The unit is appended only when the value exists, so
   // a missing value shows as a dash with no unit.
   foreach(double? v in new double?[]{oTest.dMedian,oTest.dP95,oTest.dMinimum,oTest.dMaximum})h.Append("<td class=\"num\">").Append(Fmt(v)).Append(" ").Append(v.HasValue?Esc(oTest.szUnit):"").Append("</td>");
   h.Append("<td class=\"num\">").Append(oTest.iSuccessfulCycles).Append("</td>");
   h.Append("<td class=\"num\">").Append(oTest.iValidSamples).Append("</td>");
   // Throughput and baseline index follow the same pattern: a unit or percent sign appears only
   // next to a real number.
   h.Append("<td class=\"num\">").Append(Fmt(oTest.dThroughputOpsPerSec)).Append(oTest.dThroughputOpsPerSec.HasValue?" "+Esc(oTest.szThroughputUnit):"").Append("</td>");
   h.Append("<td class=\"num\">").Append(Fmt(oTest.dIndexPct)).Append(oTest.dIndexPct.HasValue?" %":"").Append("</td></tr>");
  }
  h.AppendLine("</tbody></table></div><p class=\"sub\">Index etalonu: 100 % = referenční výkon. Vyšší procento znamená lepší výsledek; je dostupný jen při přesné shodě profilu, algoritmu a metriky.</p>");
  h.AppendLine("</section>");
  h.AppendLine("<section><h2>Průběh jednotlivých testů</h2>");
  foreach(cTestResult oTest in oReport.aoTests)
  {h.Append("<h3>").Append(Esc(oTest.szTestId)).Append(" — ").Append(Esc(oTest.szTitle)).Append("</h3>");h.Append("<p>").Append(Esc(oTest.szDescription)).Append("</p>");
   // An error message is styled as skipped or failed according to bSkipped, so a skip reason does
   // not look like a failure.
   if(oTest.szError!=null)h.Append("<p class=\"").Append(oTest.bSkipped?"skip":"bad").Append("\">").Append(Esc(oTest.szError)).Append("</p>");
   // A chart needs at least two cycle values. ChartSvg also divides by the last cycle number minus
   // one, guarded for one cycle.
   if(oTest.aoCycleValues.Count>=2)
   {h.Append(ChartSvg(oTest.aoCycleValues));h.Append("<p class=\"sub\">Osa X: pořadí cyklu; osa Y: ").Append(Esc(oTest.szUnit)).Append(". ")
    .Append("Zobrazeno ").Append(Math.Min(oTest.aoCycleValues.Count,800)).Append(" z ").Append(oTest.aoCycleValues.Count).Append(" bodů (při vyšším počtu je graf převzorkován).</p>");}
   // The concurrency table is shown only for tests that recorded concurrency levels, folded inside
   // a details element.
   if(oTest.aoConcurrency.Count>0)
   {h.AppendLine("<details><summary>CON-01: souběh podle počtu spojení</summary><div class=\"scroll\"><table><thead><tr><th>Cyklus</th><th>Spojení</th><th>Dotazy</th><th>Čas [ms]</th><th>Dotazy/s</th></tr></thead><tbody>");
    foreach(cConcurrencyLevel oLevel in oTest.aoConcurrency)h.Append("<tr><td>").Append(oLevel.iCycle).Append("</td><td>").Append(oLevel.iWorkers).Append("</td><td>").Append(oLevel.iCompletedQueries).Append("</td><td>").Append(Fmt(oLevel.dElapsedMs)).Append("</td><td>").Append(Fmt(oLevel.dOpsPerSec)).Append("</td></tr>");
    h.AppendLine("</tbody></table></div></details>");}
  }
  h.AppendLine("</section>");
  // The per-cycle section is omitted entirely when no cycle was completed.
  if(oReport.aoCycles.Count>0)
  {h.AppendLine("<section><h2>Jednotlivé cykly</h2><details><summary>Podrobné časy všech dokončených cyklů</summary><div class=\"scroll\"><table><thead><tr><th>Cyklus</th><th>Dokončení UTC</th><th>Doba cyklu [s]</th><th>Celkem [min]</th><th>Chybné testy</th></tr></thead><tbody>");
   foreach(cCycleSummary oCycle in oReport.aoCycles)h.Append("<tr><td>").Append(oCycle.iCycle).Append("</td><td>").Append(oCycle.dtFinishedUtc.ToString("u",System.Globalization.CultureInfo.InvariantCulture)).Append("</td><td>").Append(Fmt(oCycle.dElapsedMs/1000d)).Append("</td><td>").Append(Fmt(oCycle.dCumulativeMs/60000d)).Append("</td><td>").Append(oCycle.iErrors).Append("</td></tr>");
   h.AppendLine("</tbody></table></div></details></section>");}
  h.AppendLine("<section><h2>Identifikace prostředí</h2><div class=\"meta\">");
  Meta(h,"Počítač klienta",oReport.oClient.szMachine);Meta(h,"OS klienta",oReport.oClient.szOperatingSystem);Meta(h,"CPU klienta",oReport.oClient.szCpuName);
  Meta(h,"Logické procesory",oReport.oClient.iLogicalProcessors.ToString(System.Globalization.CultureInfo.InvariantCulture));
  // Memory in bytes is divided by 2^30 to give GiB. For example, 17179869184 bytes shows as 16
  // GiB; an unknown value shows a placeholder.
  Meta(h,"RAM klienta",oReport.oClient.ulPhysicalMemoryBytes.HasValue?Fmt(oReport.oClient.ulPhysicalMemoryBytes.Value/1073741824d)+" GiB":"nezjištěno");
  Meta(h,"Architektura OS / procesu",oReport.oClient.szOsArchitecture+" / "+oReport.oClient.szProcessArchitecture);Meta(h,".NET",oReport.oClient.szDotNet);Meta(h,"Časové pásmo",oReport.oClient.szTimeZone);
  Meta(h,"SQL server",oReport.oServer.szMachine);Meta(h,"SQL instance",oReport.oServer.szInstance);Meta(h,"SQL databáze",oReport.oServer.szDatabase);
  Meta(h,"SQL verze",oReport.oServer.szProductVersion+" / "+oReport.oServer.szProductLevel);Meta(h,"SQL edice",oReport.oServer.szEdition);Meta(h,"Engine edition",oReport.oServer.szEngineEdition);
  Meta(h,"Compatibility level",oReport.oServer.szCompatibilityLevel);Meta(h,"Síťový transport",oReport.oServer.szNetTransport+" / "+oReport.oServer.szProtocolType);
  Meta(h,"Klientská IP podle serveru",oReport.oServer.szClientNetAddress);Meta(h,"Šifrování",oReport.oServer.szEncryption);
  // The server version text goes in a pre block so its line breaks survive. It is still
  // HTML-encoded.
  h.AppendLine("</div><h3>@@VERSION</h3><pre>").Append(Esc(oReport.oServer.szSqlVersion)).AppendLine("</pre></section>");
  h.AppendLine("<section><h2>Metodika a diagnostika</h2>");
  h.AppendLine("<p>STANDARD pracuje s místními dočasnými tabulkami a tempdb. EXTENDED vytváří vlastní trvalé tabulky a indexy v cílové databázi a umožňuje také TX-01. Režimy se NESMÍ porovnávat jako totožné workloady.</p>");
  h.AppendLine("<p>NET-01 měří SQL round-trip, nikoli samotnou síťovou latenci. Testy čtení ovlivňuje buffer cache a síť. EXTENDED neměří izolovaně fyzický disk ani fsync; TX-01 představuje pozorovanou cenu INSERT+COMMIT včetně ODBC a sítě.</p>");
  h.AppendLine("<p>Data se generují bez závislosti na počtu záznamů v katalogových pohledech. EXTENDED používá 50 000 hlavních řádků, 1000 pomocných a 1 MiB pseudonáhodná binární data. Úklid probíhá pouze nad konkrétními objekty vytvořenými tímto během; při havárii či nuceném ukončení procesu může být nutné manuální odstranění.</p>");
  h.AppendLine("<p>Hlavní hodnota každého testu za celý běh je medián hlavních hodnot jednotlivých cyklů. P95 je 95. percentil těchto cyklických hodnot. U CON-01 jsou vyšší hodnoty lepší, u ostatních nižší.</p>");
  h.AppendLine("<h3>Pokusy o připojení</h3><ul>");
  foreach(string szAttempt in oReport.aszConnectionAttempts)h.Append("<li>").Append(Esc(szAttempt)).Append("</li>");
  h.AppendLine("</ul></section>");
  // The full report object is serialized into a JSON script block with a fixed id, so tools can
  // extract the raw data without parsing the tables.
  h.Append("<script type=\"application/json\" id=\"sqlbenchmark-data\">").Append(JsonSerializer.Serialize(oReport)).AppendLine("</script>");
  h.AppendLine("</main><footer>SQLBenchmark · AlriDor, s.r.o. · Samostatný HTML report</footer></body></html>");
  // Trims the newline left by the last AppendLine so the written content ends exactly at the
  // closing html tag.
  cCrcReport.Write(szPath,h.ToString().TrimEnd('\r','\n'));
 }
 /// <summary>
 /// Turns cycle values into an inline SVG polyline about 720×135 units. The data area spans x
 /// 45–708 and y 13–107, with min and max labels on the left and the first and last cycle numbers
 /// below. It assumes at least two points, which the caller checks.
 /// </summary>
 static string ChartSvg(List<cCycleValue> aoPoints)
 {var pts=aoPoints.Count<=800?aoPoints:Enumerable.Range(0,800).Select(i=>aoPoints[(int)Math.Round(i*(aoPoints.Count-1d)/799d)]).ToList();
  // Min and max come from all points, not just the samples, so the axis labels and scale still
  // cover extremes that sampling skipped. A flat series would divide by zero. Its span becomes
  // max(1, 5 % of max), which puts the line at the top edge.
  double min=aoPoints.Min(oPoint=>oPoint.dValue),max=aoPoints.Max(oPoint=>oPoint.dValue),span=max-min;if(span<=1e-10)span=Math.Max(1,max*0.05);
  // X places points by cycle number, not by position in the list, so gaps between cycle numbers
  // show as horizontal gaps. Cycle 1 maps to 45 and the last cycle to 708. Y flips the value so
  // larger values sit higher: with min 10 and max 20, a value of 15 maps to 13 + 94·5/10 = 60.
  double X(int i)=>45+663d*(i-1)/Math.Max(1,aoPoints[^1].iCycle-1);double Y(double v)=>13+94d*(max-v)/span;
  // Coordinates use the invariant culture because SVG path syntax needs a dot decimal separator.
  // The first point starts the path with M and the rest add segments with L.
  string p=string.Join(" ",pts.Select((oPoint,i)=>(i==0?"M":"L")+X(oPoint.iCycle).ToString("0.##",System.Globalization.CultureInfo.InvariantCulture)+","+Y(oPoint.dValue).ToString("0.##",System.Globalization.CultureInfo.InvariantCulture)));
  var h=new StringBuilder();
  h.Append("<svg class=\"chart\" viewBox=\"0 0 720 135\" role=\"img\" aria-label=\"Vývoj hodnot testu v čase\" xmlns=\"http://www.w3.org/2000/svg\">");
  h.Append("<line x1=\"45\" y1=\"107\" x2=\"708\" y2=\"107\" stroke=\"#ccdce4\"/>");
  h.Append("<path class=\"chartline\" d=\"").Append(p).Append("\"/>");
  h.Append("<g fill=\"#577083\" font-size=\"11\" font-family=\"Segoe UI,Arial\">");
  h.Append("<text x=\"3\" y=\"21\">").Append(Fmt(max)).Append("</text>");
  h.Append("<text x=\"3\" y=\"108\">").Append(Fmt(min)).Append("</text>");
  h.Append("<text x=\"45\" y=\"127\">1</text><text x=\"675\" y=\"127\">#").Append(aoPoints[^1].iCycle).Append("</text></g></svg>");
  return h.ToString();
 }
 /// <summary>
 /// Writes one label and value cell for a meta grid. A null value shows the placeholder text, and
 /// both label and value are HTML-encoded.
 /// </summary>
 static void Meta(StringBuilder oHtml,string szKey,string szValue){oHtml.Append("<div><b>").Append(Esc(szKey)).Append("</b>").Append(Esc(szValue??"nezjištěno")).AppendLine("</div>");}
 /// <summary>
 /// Display numbers use Czech formatting with up to three decimals and no grouping, so 1234.5678
 /// becomes "1234,568". Null, NaN and infinities all become an em dash.
 /// </summary>
 static string Fmt(double? dValue){return dValue.HasValue&&double.IsFinite(dValue.Value)?dValue.Value.ToString("0.###",System.Globalization.CultureInfo.GetCultureInfo("cs-CZ")):"—";}
 static string Esc(string szText)=>WebUtility.HtmlEncode(szText);
}
