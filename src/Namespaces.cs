// Namespaces of the project that its files import with `using` but whose members they do not call.
namespace galnevex.API.Services.InovarAlunos.Alunos { }
namespace galnevex.API.Models.Professores { }
namespace galnevex.API.Services.InovarAlunos.Diversos.Calendario { }
namespace galnevex.API.Models.Validators { }
namespace galnevex.API.Services.InovarAlunos.Diversos.Utilizadores { }
namespace galnevex.API.Models.Contabilidade.CapitacoesAlunos { }
namespace galnevex.API.Models.Provas { }
