<%@ Application Language="C#" Inherits="BRABEVIO.FinancialModeler.Global" %>
