// A blank placeholder: the chart script does not ship with the project.
