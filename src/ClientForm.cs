/*
 * A Windows Forms window that leads a user through a fixed sequence. The user enters a
 * 64-character lowercase hex code, the server is consulted, the user gives consent, the listed
 * probes run locally and their results are reviewed before sending. The fields token, allowed,
 * result, busy and finished hold the progress, and Buttons rederives every control's enabled state
 * from them after each change. Each server call and probe runs via Task.Run while the UI awaits,
 * bracketed by Begin and End. Consult must set token and allowed before Run can proceed, and Run
 * must set result before Send can.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JALLEFEN
{
    internal sealed class ClientForm : Form
    {
        /// <summary>
        /// Gold fills primary buttons and the header subtitle; Ink is the header background and
        /// every button's text colour.
        /// </summary>
        static Color Gold=Color.FromArgb(192,151,62);static Color Ink=Color.FromArgb(24,26,29);
        TextBox code,preview;Label state,explanation;Button consult,run,send,clear;CheckBox consent;ListBox tests;ProgressBar bar;
        /// <summary>
        /// token and allowed are set only by a successful consult; result holds probe outputs keyed
        /// by test key once a full run succeeds; busy spans Begin to End; finished locks the flow
        /// after the server reports receipt; cancellation exists only while Run is active.
        /// </summary>
        string token;List<string>allowed;Dictionary<string,object>result;bool busy,finished;CancellationTokenSource cancellation;
        public ClientForm(){
            Text="JALLEFEN | Diagnóstico Cliente v9.1.0";StartPosition=FormStartPosition.CenterScreen;ClientSize=new Size(820,710);MinimumSize=new Size(790,680);AutoScaleMode=AutoScaleMode.Dpi;Font=new Font("Segoe UI",10);BackColor=Color.FromArgb(246,246,244);
            // A missing resource yields a null stream and leaves the default icon; any load
            // failure is swallowed for the same effect.
            try{using(var s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("brand.ico"))if(s!=null)Icon=new Icon(s);}catch{}
            // Only row 5, the results preview, is percent-sized, so it absorbs all spare height
            // while the other rows fit their content.
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=8,Padding=new Padding(20),AutoScroll=true};root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));for(int i=0;i<root.RowCount;i++)root.RowStyles.Add(new RowStyle(i==5?SizeType.Percent:SizeType.AutoSize,i==5?100:0));Controls.Add(root);
            var header=new Panel{Height=83,Dock=DockStyle.Top,BackColor=Ink,Margin=new Padding(0,0,0,12)};
            var logo=new PictureBox{Location=new Point(12,10),Size=new Size(62,62),SizeMode=PictureBoxSizeMode.Zoom};
            // Copying into a new Bitmap lets the stream and decoded image be disposed, since GDI+
            // images from Image.FromStream need their stream kept open.
            try{using(var s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("brand.png"))if(s!=null)using(var image=Image.FromStream(s))logo.Image=new Bitmap(image);}catch{}
            header.Controls.Add(logo);header.Controls.Add(new Label{Text="JALLEFEN · Diagnóstico Cliente",Font=new Font("Segoe UI Semibold",20),ForeColor=Color.White,AutoSize=true,Location=new Point(88,9)});header.Controls.Add(new Label{Text="Atendimento autorizado · v9.1.0",ForeColor=Gold,AutoSize=true,Location=new Point(92,49)});root.Controls.Add(header,0,0);
            var intro=new Label{Text="Informe o código recebido da JALLEFEN. Você poderá revisar os testes antes de executá-los e conferir exatamente quais métricas serão enviadas. Nenhum teste é iniciado automaticamente.",AutoSize=true,MaximumSize=new Size(730,0),Margin=new Padding(0,0,0,10)};root.Controls.Add(intro,0,1);
            var codeRow=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=3,RowCount=2};codeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));codeRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));codeRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // MaxLength matches the 64-character pattern Buttons checks before enabling the
            // consult button.
            codeRow.Controls.Add(new Label{Text="Código de autorização (64 caracteres)",AutoSize=true},0,0);code=new TextBox{Dock=DockStyle.Fill,UseSystemPasswordChar=true,MaxLength=64};consult=Button("Consultar código",true);clear=Button("Limpar",false);
            codeRow.Controls.Add(code,0,1);codeRow.Controls.Add(consult,1,1);codeRow.Controls.Add(clear,2,1);root.Controls.Add(codeRow,0,2);
            var testsPanel=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=1};
            testsPanel.Controls.Add(new Label{Text="Testes autorizados",AutoSize=true,Font=new Font("Segoe UI Semibold",11)});
            // With no selection mode the list only displays the friendly names of the accepted
            // tests.
            tests=new ListBox{Height=105,Dock=DockStyle.Top,SelectionMode=SelectionMode.None};testsPanel.Controls.Add(tests);
            explanation=new Label{Text="Aguardando consulta. Nenhum dado coletado.",AutoSize=true,MaximumSize=new Size(730,0)};testsPanel.Controls.Add(explanation);
            root.Controls.Add(testsPanel,0,3);
            consent=new CheckBox{Text="Autorizo a execução local dos testes listados para este atendimento.",AutoSize=true,Enabled=false};root.Controls.Add(consent,0,4);
            var payload=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};
            payload.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            payload.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            payload.Controls.Add(new Label{Text="Resultados para revisão (nenhum envio automático)",AutoSize=true,Font=new Font("Segoe UI Semibold",11)},0,0);
            preview=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,BackColor=Color.White,MinimumSize=new Size(0,95)};
            payload.Controls.Add(preview,0,1);
            root.Controls.Add(payload,0,5);
            bar=new ProgressBar{Dock=DockStyle.Top,Height=14,Margin=new Padding(0,8,0,2)};root.Controls.Add(bar,0,6);
            var bottom=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=1};
            state=new Label{Text="Pronto para consultar.",AutoSize=true,MaximumSize=new Size(730,0)};bottom.Controls.Add(state);
            var actions=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true};
            run=Button("Executar testes",true);send=Button("Autorizar envio dos resultados",true);Button cancel=Button("Fechar / desistir",false);
            actions.Controls.Add(run);actions.Controls.Add(send);actions.Controls.Add(cancel);bottom.Controls.Add(actions);root.Controls.Add(bottom,0,7);
            // Consult, Run and Send catch all exceptions internally, so nothing escapes these
            // async void lambdas; text and checkbox changes re-evaluate enabling immediately.
            consult.Click+=async(s,e)=>await Consult();run.Click+=async(s,e)=>await Run();send.Click+=async(s,e)=>await Send();clear.Click+=(s,e)=>Reset();cancel.Click+=(s,e)=>Close();consent.CheckedChanged+=(s,e)=>Buttons();code.TextChanged+=(s,e)=>Buttons();
            FormClosing+=OnFormClosingRequested;
            // With an empty code this leaves only the clear and close buttons usable.
            Buttons();
        }

        Button Button(string text,bool primary){return new Button{Text=text,AutoSize=true,Height=35,MinimumSize=new Size(100,35),FlatStyle=FlatStyle.Flat,BackColor=primary?Gold:Color.White,ForeColor=Ink,Margin=new Padding(3,3,3,3)};}
        /// <summary>
        /// Example: after a consult sets allowed, consult is off and the code is read-only, consent
        /// turns on until result exists, run needs consent checked, and send needs result and not
        /// finished. An uppercase or 63-character code fails the pattern and keeps consult
        /// disabled.
        /// </summary>
        void Buttons(){consult.Enabled=!busy&&!finished&&allowed==null&&Regex.IsMatch(code.Text.Trim(),"^[a-f0-9]{64}$");code.ReadOnly=busy||allowed!=null||finished;clear.Enabled=!busy;consent.Enabled=!busy&&!finished&&allowed!=null&&result==null;run.Enabled=consent.Enabled&&consent.Checked;send.Enabled=!busy&&!finished&&result!=null;}
        /// <summary>
        /// Ignored while busy so an in-flight call cannot have its state wiped; clearing the code
        /// also fires TextChanged, which reruns Buttons.
        /// </summary>
        void Reset(){if(busy)return;token=null;allowed=null;result=null;finished=false;consent.Checked=false;tests.Items.Clear();preview.Clear();code.Clear();bar.Value=0;explanation.Text="Aguardando consulta. Nenhum dado coletado.";state.Text="Pronto para consultar.";Buttons();}
        /// <summary>
        /// Every remote call and run is wrapped by Begin and End, with End in finally so busy is
        /// cleared even on failure.
        /// </summary>
        void Begin(string message){busy=true;state.Text=message;Buttons();}
        void End(){busy=false;Buttons();}
        /// <summary>
        /// InvalidOperationException messages, including those raised in this class, are shown
        /// verbatim; any other failure, such as a missing status key, gets a generic message.
        /// </summary>
        void Error(Exception ex){state.Text=ex is InvalidOperationException?ex.Message:"Não foi possível concluir a operação. Tente novamente.";}
        /// <summary>
        /// Requires the "testes" entry to be a non-empty object[] no longer than Probes.Names, with
        /// every element a known key; duplicates are dropped keeping first order, so ["a","a"]
        /// becomes ["a"] if Names has at least two entries.
        /// </summary>
        List<string>ParseTests(Dictionary<string,object>response){object raw;if(!response.TryGetValue("testes",out raw))throw new InvalidOperationException("O servidor não informou os testes.");object[]items=raw as object[];if(items==null||items.Length==0||items.Length>Probes.Names.Count)throw new InvalidOperationException("Lista de testes inválida.");var list=new List<string>();foreach(object item in items){string key=item as string;if(key==null||!Probes.Names.ContainsKey(key))throw new InvalidOperationException("Teste desconhecido. Atualize o aplicativo.");if(!list.Contains(key))list.Add(key);}return list;}

        async Task Consult()
        {
            Begin("Consultando autorização...");
            try
            {
                string input=code.Text.Trim();
                // Awaiting returns to the UI thread, so the controls below can be updated
                // directly.
                Dictionary<string,object>response=await Task.Run(()=>RemoteApi.Call(input,"consultar",null));
                string status=Convert.ToString(response["status"]);
                // A request that already has results ends the flow with allowed still null;
                // returning still runs the finally block.
                if(status=="recebida"){finished=true;state.Text="Esta solicitação já recebeu resultados.";return;}
                // An in-progress status is accepted as well, so a consult can resume a request
                // whose consent was already registered.
                if(status!="autorizada"&&status!="em_execucao")throw new InvalidOperationException("Solicitação indisponível.");
                // token and allowed are assigned only after validation, so a failed consult leaves
                // the consult button available.
                List<string>selected=ParseTests(response);token=input;allowed=selected;
                tests.Items.Clear();foreach(string key in selected)tests.Items.Add(Probes.Names[key]);
                explanation.Text="Confira a lista. Os testes são de leitura; não acessam documentos, senhas ou histórico de navegação. SMART, temperaturas e latência podem não estar disponíveis. A conectividade pode incluir um único ping ao gateway local, sem envio do endereço IP.";
                // Expiry is optional and silently omitted when it cannot be parsed; it is shown in
                // local time.
                object expiry;if(response.TryGetValue("expira_em",out expiry)){DateTimeOffset when;if(DateTimeOffset.TryParse(Convert.ToString(expiry),out when))explanation.Text+=" Validade: "+when.ToLocalTime().ToString("dd/MM/yyyy HH:mm");}
                state.Text="Código válido. Autorize para executar os testes.";
            }
            catch(Exception ex) { Error(ex); }
            finally{End();}
        }

        async Task Run()
        {
            // Repeats the run button's enable rule so an invocation outside that state does
            // nothing.
            if(consent.Checked&&allowed!=null)
            {
                Begin("Registrando seu consentimento...");
                // The closing handler cancels through this field, which stays non-null for the
                // whole run, including the consent call.
                cancellation=new CancellationTokenSource();CancellationToken cancel=cancellation.Token;
                try
                {
                    // Consent is registered before any probe runs, and the server must answer with
                    // the in-progress status.
                    Dictionary<string,object>response=await Task.Run(()=>RemoteApi.Call(token,"consentir",null));
                    if(Convert.ToString(response["status"])!="em_execucao")throw new InvalidOperationException("Consentimento não confirmado.");
                    List<string>locked=ParseTests(response);
                    // Both lists are deduplicated by ParseTests, so equal counts plus set equality
                    // mean the same keys; the server's order in locked drives execution.
                    if(locked.Count!=allowed.Count||!new HashSet<string>(locked).SetEquals(allowed))throw new InvalidOperationException("Os testes autorizados mudaram. Limpe e consulte novamente.");
                    // Maximum equals the test count, so each finished probe advances the bar one
                    // step.
                    Dictionary<string,object>collected=new Dictionary<string,object>();preview.Clear();bar.Maximum=locked.Count;bar.Value=0;
                    foreach(string key in locked)
                    {
                        // Cancellation is checked before and after each probe; a probe already
                        // running is not interrupted, but its output is discarded.
                        cancel.ThrowIfCancellationRequested();
                        state.Text="Executando: "+Probes.Names[key];
                        Dictionary<string,object> r=await Task.Run(()=>Probes.Run(key));
                        cancel.ThrowIfCancellationRequested();
                        collected[key]=r;
                        preview.AppendText(Probes.Describe(key,r)+Environment.NewLine);
                        bar.Value++;
                    }
                    // result is assigned only after every probe finishes, so a cancelled or failed
                    // run leaves nothing to send.
                    result=collected;state.Text="Testes concluídos. Revise os resultados antes de autorizar o envio.";
                }
                catch(OperationCanceledException){preview.Clear();bar.Value=0;state.Text="Execução cancelada. Nenhuma métrica enviada.";}
                catch(Exception ex){preview.Clear();bar.Value=0;Error(ex);}
                finally{cancellation.Dispose();cancellation=null;End();}
            }
        }

        async Task Send()
        {
            // The second button, No, is the default, so pressing Enter does not send.
            if(result!=null&&!finished&&MessageBox.Show(this,"Enviar somente as métricas exibidas à JALLEFEN?","Confirmar envio",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)==DialogResult.Yes)
            {
                Begin("Enviando resultados...");
                try
                {
                    // The dictionary sent is the same one rendered into the preview.
                    Dictionary<string,object>response=await Task.Run(()=>RemoteApi.Call(token,"enviar",result));
                    if(Convert.ToString(response["status"])!="recebida")throw new InvalidOperationException("O servidor não confirmou o recebimento.");
                    // finished disables every action except clear; clearing token, result and code
                    // removes the spent authorization from the form.
                    finished=true;token=null;result=null;code.Clear();state.Text="Resultados recebidos pela JALLEFEN. Você já pode fechar o aplicativo.";
                    MessageBox.Show(this,"Diagnóstico enviado com sucesso.","JALLEFEN",MessageBoxButtons.OK,MessageBoxIcon.Information);
                }
                catch(Exception ex){Error(ex);}
                finally{End();}
            }
        }

        void OnFormClosingRequested(object sender,FormClosingEventArgs e)
        {
            if(busy)
            {
                // Closing is always refused while busy; during a run the user may request
                // cancellation, and the form stays open until the run unwinds and the next close
                // attempt succeeds. A run that ends while the question is open leaves nothing to cancel.
                e.Cancel=true;
                // cancellation is non-null only inside Run, so a close during a consult or send
                // reaches the wait notice instead of the cancel question.
                if(cancellation!=null&&MessageBox.Show(this,"Cancelar a coleta em andamento? Nenhuma métrica será enviada.","Cancelar",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)cancellation?.Cancel();
                else if(cancellation==null)MessageBox.Show(this,"Uma comunicação está em andamento. Aguarde a confirmação antes de fechar.");
            }
            else if(result!=null&&!finished&&MessageBox.Show(this,"Fechar e descartar os resultados não enviados?","Descartar",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) e.Cancel=true;
        }
    }
}
