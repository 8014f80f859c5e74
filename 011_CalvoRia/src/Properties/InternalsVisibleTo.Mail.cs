// PGP/MIME mail (070) reads key rings through the library's internal BC.BaseLib.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("CalvoRia.Pgp.Mail")]
