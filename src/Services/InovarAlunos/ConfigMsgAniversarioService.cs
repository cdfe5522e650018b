/*
 * Reads and writes the single birthday-message configuration row, always addressed as Id 1, and
 * manages its one attachment through FileManagerService. Save validates the subject, the body and
 * the optional extra Bcc list, then either inserts the row or copies the editable fields onto the
 * stored one. The attachment fields are handled only by SaveAnexo and DeleteAnexo, which create
 * the row themselves if it is missing. Sending history and test sends are passed to
 * AniversarioAlunosService. Each method opens and disposes its own connection, so the calls need
 * no particular order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using galnevex.Services.Responses;
using InovarDal.AlunosDataConnection;
using InovarDal.AlunosOrmModel;
using ServiceStack.OrmLite;
using InovarServices;

namespace galnevex.API.Services.InovarAlunos
{
    public class ConfigMsgAniversarioService
    {
        public static Result<ConfMsgAniversario> GetConfig()
        {
            using (var c = DBFactory.OpenDbConnection())
            {
                // When no row exists yet, a blank ConfMsgAniversario is returned as success rather
                // than an error, so callers get an object to edit.
                return Result<ConfMsgAniversario>.FromOk(c.FirstOrDefault<ConfMsgAniversario>(x => x.Id ==1) ?? new ConfMsgAniversario());
            }
        }

        public static Result Save(ConfMsgAniversario model, string userName)
        {
            //validar input
            if (model.OutroBCCDocente)
            {
                if (string.IsNullOrWhiteSpace(model.BCC))
                    return Result.FromError("O campo 'Outro endereço para efeitos de Bcc' é obrigatório.");

                if (model.BCC.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(e => e.Trim()).Where(e => !string.IsNullOrEmpty(e)).Any(e => !InovarServices.GLOBAL_.EmailService.EEmailValido(e, true)))
                    return Result.FromError("O campo 'Outro endereço para efeitos de Bcc' tem dados inválidos.");
            }

            if (string.IsNullOrWhiteSpace(model.Assunto))
                return Result.FromError("O campo 'Assunto da mensagem' é obrigatório.");

            if (string.IsNullOrWhiteSpace(model.Mensagem))
                return Result.FromError("O campo 'Corpo da mensagem' é obrigatório.");

            using (var c = DBFactory.OpenDbConnection())
            {
                // The lookup always uses the fixed Id 1, so the model's own Id plays no part in
                // choosing the row to update.
                var old = c.FirstOrDefault<ConfMsgAniversario>(x => x.Id == 1);

                if (old == null)
                {
                    // The first save fixes the key at 1 and stamps the creation fields. The model
                    // is inserted as received, including any attachment fields it carries.
                    model.Id = 1; 
                    model.CreatedBy = userName;
                    model.CreatedOn = DateTime.Now;
                    c.Insert(model);
                }
                else
                {
                    //atualizar alteradas
                    old.Assunto = model.Assunto;
                    old.OutroBCCDocente = model.OutroBCCDocente;
                    old.BCC = model.BCC;
                    old.BCCDocente = model.BCCDocente;
                    old.MensagemEE = model.MensagemEE;
                    old.Mensagem = model.Mensagem;
                    old.HoraEnvio = model.HoraEnvio;
                    old.ModifiedBy = userName;
                    old.ModifiedOn = DateTime.Now;

                    // IdAnexo, NomeAnexo and the creation stamps are not copied, so an attachment
                    // saved through SaveAnexo survives a later settings save.
                    c.Update(old);
                }
            }

            return Result.FromOk("Guardado com sucesso.");
        }
        
        public static byte[] GetAnexo()
        {
            using (var c = DBFactory.OpenDbConnection())
            {
                var cur = c.FirstOrDefault<ConfMsgAniversario>(x => x.Id == 1);

                if (cur == null || cur.IdAnexo == null)
                    return null;

                // The nullable id is cast only after the null check above. The bytes from
                // TryGetFile are returned unchanged.
                return FileManagerService.TryGetFile((int)cur.IdAnexo);
            }
        }

        public static Result SaveAnexo(string fileName, byte[] bytes, string userName)
        {
            // The file is stored before the row is read, so it has an id even when the row still
            // has to be created.
            int id = FileManagerService.SaveFile(fileName, bytes);

            using (var c = DBFactory.OpenDbConnection())
            {
                var cur = c.FirstOrDefault<ConfMsgAniversario>(x => x.Id == 1);

                if (cur == null)
                { 
                    // With no configuration yet, a row holding only the attachment and the
                    // creation stamp is inserted. The subject and body stay empty until Save is
                    // called.
                    c.Insert(new ConfMsgAniversario() { Id = 1, IdAnexo = id, NomeAnexo = fileName, CreatedBy = userName, CreatedOn = DateTime.Now });
                    return Result.FromOk("Anexo guardado com sucesso.");
                }

                //apagar anexo anterior caso exista
                if (cur.IdAnexo != null)
                { 
                    // The previous file is deleted before the row is pointed at the new id, so
                    // only the latest attachment is kept.
                    FileManagerService.DeleteFiles(new List<int>() { (int)cur.IdAnexo });
                }

                cur.IdAnexo = id;
                cur.NomeAnexo = fileName;
                cur.ModifiedBy = userName;
                cur.ModifiedOn = DateTime.Now;

                c.Update(cur);

                return Result.FromOk("Anexo guardado com sucesso.");
            }
        }

        public static Result DeleteAnexo(string userName)
        {
            using (var c = DBFactory.OpenDbConnection())
            {
                var cur = c.FirstOrDefault<ConfMsgAniversario>(x => x.Id == 1);

                if (cur == null || cur.IdAnexo == null)
                    return Result.FromOk();

                FileManagerService.DeleteFiles(new List<int>() { (int)cur.IdAnexo });

                cur.IdAnexo = null;
                cur.NomeAnexo = null;
                cur.ModifiedBy = userName;
                cur.ModifiedOn = DateTime.Now;

                c.Update(cur);

                return Result.FromOk("Anexo apagado com sucesso.");
            }
        }

        public static Result<List<InovarServices.Basico.DtoEmailEnviadoAluno>> GetEnvios(int ano) 
        {
            // The year is passed straight to the sending service's history query.
            return Result<List<InovarServices.Basico.DtoEmailEnviadoAluno>>.FromOk(new InovarServices.Basico.AniversarioAlunosService().GetEnviosAniversarios(ano));
        }

        public static Result TestarEnvio(string userName)
        {
            var svc = new InovarServices.Basico.AniversarioAlunosService();

            try
            {
                svc.EnviaEmailsAniversariosAlunos(userName);

                return Result.FromOk("Email enviado com sucesso.");
            }
            catch(Exception e)
            {
                // Any exception from the send is returned as an error whose message is the full
                // exception text, including its stack trace.
                return Result.FromError(e.ToString());
            }
        }
    }


}
